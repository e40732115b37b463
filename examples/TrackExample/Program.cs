/*
 * Builds a BatchedTrackService with separate file-backed queues for normal and high priority
 * calls, both sending to the same LocalAnalyticsServer, and drives it with a HeartBeat. The
 * batches the server received are printed only after the using block has disposed the heartbeat.
 */
using System;
using System.IO;
using System.Threading;
using Wellezo.Core.Net;
using Wellezo.Core.Tasks;
using Wellezo.Dravalin.Services.Common;
using Wellezo.Dravalin.Services.Track;

namespace TrackExample
{
	/// <summary>
	/// Queues a few analytics calls, lets the heartbeat send them (payments first, on their own queue), flushes
	/// the rest and prints what the analytics-server stand-in received.
	/// </summary>
	public static class Program
	{
		public static void Main()
		{
			var server = new LocalAnalyticsServer();
			var settings = new BatchedTrackSettings();
			// High priority batches go out every 100 ms and normal ones every 500 ms, so the
			// one-second sleep below spans both intervals.
			settings.NormalPrioritySettings.SendIntervalMilliseconds = 500;
			settings.HighPrioritySettings.SendIntervalMilliseconds = 100;
			string folder = Path.Combine(Path.GetTempPath(), "track-example");
			Directory.CreateDirectory(folder);

			using (var heartBeat = new HeartBeat(50))
			{
				// The two queues use different folders, so their stored calls never share files.
				var service = new BatchedTrackService(server, new ServiceClient(), new NetStatus(), heartBeat, settings,
					new BatchedTrackFileStorage(Path.Combine(folder, "normal"), server.GetTrackCallFactory()),
					new BatchedTrackFileStorage(Path.Combine(folder, "high"), server.GetTrackCallFactory()),
					call => call.TrackType == "payment");
				service.OnAfterSent += (sender, e) => Console.WriteLine("sent a " + (e.IsHighPriority ? "high" : "normal") + " priority batch");
				service.OnCallDropped += (sender, e) => Console.WriteLine("dropped " + e.TrackCall.TrackType + ": " + e.Cause);

				service.LogInstall("store", taxonomy: new Taxonomy("organic"));
				service.LogLevel(2);
				service.LogPayment(499, "USD", Provider.Android, "order-1");
				Thread.Sleep(1000);
				// This count is logged after the sleep, so it is still queued when SendImmediately
				// flushes it.
				service.LogCount("session_end", 1);
				service.SendImmediately();
			}

			foreach (var batch in server.Batches)
			{
				Console.WriteLine("batch:");
				foreach (var call in batch)
				{
					Console.WriteLine("  " + call.TrackType + " " + call.SerializeData());
				}
			}
		}
	}
}
