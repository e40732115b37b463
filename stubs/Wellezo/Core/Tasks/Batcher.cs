// Stand-in for the maker's core task library (Batcher<T>): not served anywhere, so this is a working replacement
// with only the members BatchedTrackService calls. It queues jobs, sends them in batches on the heartbeat or on
// demand, one batch in flight at a time, retries and drops them with their causes.
using System;
using System.Collections.Generic;

namespace Wellezo.Core.Tasks
{
	public class Batcher<T>
	{
		public event EventHandler<JobBatchEventArgs<T>> OnBeforeBatch;
		public event EventHandler<JobDroppedEventArgs<T>> OnJobDropped;

		private readonly object sync = new object();
		private readonly List<BatchJob<T>> queue = new List<BatchJob<T>>();
		private readonly Action<IEnumerable<T>, Action<BatchRetryType>> send;
		private readonly BatcherSettings settings;
		private bool inFlight;
		private DateTime lastBatchTime = DateTime.UtcNow;

		public Batcher(IHeartBeat heartBeat, Action<IEnumerable<T>, Action<BatchRetryType>> send, BatcherSettings settings)
		{
			this.send = send;
			this.settings = settings;
			heartBeat.OnBeat += HandleBeat;
		}

		/// <summary>
		/// Queues the job at the end; with the queue full the job is dropped at once.
		/// </summary>
		public void Add(T job)
		{
			lock (sync)
			{
				if (settings.MaxQueueSize <= 0 || queue.Count < settings.MaxQueueSize)
				{
					queue.Add(new BatchJob<T>(job));
					return;
				}
			}
			Drop(new BatchJob<T>(job), JobDroppedCause.QueueSizeExceeded);
		}

		public void SendBatchImmediately()
		{
			SendBatch();
		}

		private void HandleBeat(object sender, EventArgs e)
		{
			if (DateTime.UtcNow - lastBatchTime >= TimeSpan.FromMilliseconds(settings.SendIntervalMilliseconds))
			{
				SendBatch();
			}
		}

		/// <summary>
		/// Takes up to MaxBatchSize jobs from the front, lets OnBeforeBatch cancel some, drops the canceled ones and
		/// sends the rest. The send callback may run inside send or later, on any thread.
		/// </summary>
		private void SendBatch()
		{
			List<BatchJob<T>> jobs;
			lock (sync)
			{
				if (inFlight || queue.Count == 0)
				{
					return;
				}
				inFlight = true;
				lastBatchTime = DateTime.UtcNow;
				int count = settings.MaxBatchSize > 0 ? Math.Min(settings.MaxBatchSize, queue.Count) : queue.Count;
				jobs = queue.GetRange(0, count);
				queue.RemoveRange(0, count);
			}

			if (OnBeforeBatch != null)
			{
				OnBeforeBatch(this, new JobBatchEventArgs<T>(jobs.AsReadOnly()));
			}

			var live = new List<BatchJob<T>>();
			foreach (var job in jobs)
			{
				if (job.IsCanceled)
				{
					Drop(job, JobDroppedCause.Canceled);
				}
				else
				{
					live.Add(job);
				}
			}
			if (live.Count == 0)
			{
				lock (sync)
				{
					inFlight = false;
				}
				return;
			}
			send(live.ConvertAll(job => job.Job), retryType => FinishBatch(live, retryType));
		}

		/// <summary>
		/// None ends the jobs. A retry puts them back at the front; a counted retry drops each job past MaxRetries.
		/// </summary>
		private void FinishBatch(List<BatchJob<T>> jobs, BatchRetryType retryType)
		{
			var dropped = new List<BatchJob<T>>();
			lock (sync)
			{
				if (retryType != BatchRetryType.None)
				{
					var kept = new List<BatchJob<T>>();
					foreach (var job in jobs)
					{
						if (retryType == BatchRetryType.CountedRetry && ++job.Retries > settings.MaxRetries)
						{
							dropped.Add(job);
						}
						else
						{
							kept.Add(job);
						}
					}
					queue.InsertRange(0, kept);
				}
				inFlight = false;
			}
			foreach (var job in dropped)
			{
				Drop(job, JobDroppedCause.MaxRetriesReached);
			}
		}

		private void Drop(BatchJob<T> job, JobDroppedCause cause)
		{
			if (OnJobDropped != null)
			{
				OnJobDropped(this, new JobDroppedEventArgs<T>(job.Job, cause, job.CancelReason));
			}
		}
	}

	/// <summary>
	/// One queued job as OnBeforeBatch handlers see it: setting IsCanceled drops it from the batch.
	/// </summary>
	public class BatchJob<T>
	{
		public BatchJob(T job)
		{
			Job = job;
		}

		public T Job { get; private set; }
		public bool IsCanceled { get; set; }
		public string CancelReason { get; set; }
		internal int Retries { get; set; }
	}

	public class JobBatchEventArgs<T> : EventArgs
	{
		public JobBatchEventArgs(IList<BatchJob<T>> jobs)
		{
			Jobs = jobs;
		}

		public IList<BatchJob<T>> Jobs { get; private set; }
	}

	public class JobDroppedEventArgs<T> : EventArgs
	{
		public JobDroppedEventArgs(T job, JobDroppedCause cause, string cancelReason)
		{
			Job = job;
			Cause = cause;
			CancelReason = cancelReason;
		}

		public T Job { get; private set; }
		public JobDroppedCause Cause { get; private set; }
		public string CancelReason { get; private set; }
	}

	public enum JobDroppedCause
	{
		Canceled,
		MaxRetriesReached,
		QueueSizeExceeded
	}

	/// <summary>
	/// What the send delegate reports: None ends the batch, the retries keep it (only CountedRetry uses up MaxRetries).
	/// </summary>
	public enum BatchRetryType
	{
		None,
		CountedRetry,
		UncountedRetry
	}

	public class BatcherSettings
	{
		public BatcherSettings()
		{
			MaxBatchSize = 50;
			SendIntervalMilliseconds = 30000;
			MaxRetries = 3;
			MaxQueueSize = 1000;
		}

		/// <summary>Jobs per batch; 0 or less sends all queued jobs.</summary>
		public int MaxBatchSize { get; set; }
		/// <summary>Least time between two heartbeat-driven batches.</summary>
		public int SendIntervalMilliseconds { get; set; }
		/// <summary>Counted retries a job gets before it is dropped.</summary>
		public int MaxRetries { get; set; }
		/// <summary>Queued jobs kept at most; 0 or less means no cap.</summary>
		public int MaxQueueSize { get; set; }
	}
}
