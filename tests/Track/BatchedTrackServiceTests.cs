/*
 * Runs BatchedTrackService against LocalAnalyticsServer, with file storages in a temporary folder.
 * Network, sign-in and server availability are switched through NetStatus, ServiceClient and the
 * server's flags. Log calls are queued by priority and routed by an optional predicate. They leave
 * as batches on the heartbeat interval or when SendImmediately is called. Tests then read what the
 * server recorded in Batches or Requests and what OnCallDropped reported, parsing each call's
 * serialized JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Wellezo.Core.Net;
using Wellezo.Core.Tasks;
using Wellezo.Dravalin.Services.Common;
using Wellezo.Dravalin.Services.Track;
using Xunit;

namespace UnitySdk.Tests.Track
{
	public class BatchedTrackServiceTests : IDisposable
	{
		/// <summary>
		/// A fresh folder for each test instance, since xUnit builds the class once per test;
		/// Dispose deletes it with its files.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), "track-tests-" + Guid.NewGuid().ToString("N"));
		private readonly LocalAnalyticsServer server = new LocalAnalyticsServer();
		private readonly NetStatus netStatus = new NetStatus();
		private readonly ServiceClient serviceClient = new ServiceClient();
		private readonly HeartBeat heartBeat = new HeartBeat(10);
		/// <summary>
		/// Collects OnCallDropped events from every service a test creates.
		/// </summary>
		private readonly List<TrackCallDroppedEventArgs> dropped = new List<TrackCallDroppedEventArgs>();

		public BatchedTrackServiceTests()
		{
			Directory.CreateDirectory(folder);
		}

		public void Dispose()
		{
			// Stops the heartbeat shared by every service in the test, then removes the storage
			// files.
			heartBeat.Dispose();
			Directory.Delete(folder, true);
		}

		/// <summary>
		/// Batches only leave on SendImmediately unless an interval is given.
		/// </summary>
		private static BatchedTrackSettings Settings(int intervalMilliseconds = 600000)
		{
			var settings = new BatchedTrackSettings();
			settings.NormalPrioritySettings.SendIntervalMilliseconds = intervalMilliseconds;
			settings.HighPrioritySettings.SendIntervalMilliseconds = intervalMilliseconds;
			return settings;
		}

		private BatchedTrackFileStorage Storage(string name)
		{
			// Each storage is a file named after its queue, so a later Storage call with the same
			// name reads what an earlier service left there.
			return new BatchedTrackFileStorage(Path.Combine(folder, name), server.GetTrackCallFactory());
		}

		private BatchedTrackService Service(BatchedTrackSettings settings, Predicate<ITrackCall> isHighPriority = null)
		{
			return Service(settings, Storage("normal"), Storage("high"), isHighPriority);
		}

		private BatchedTrackService Service(BatchedTrackSettings settings, BatchedTrackFileStorage normal, BatchedTrackFileStorage high,
			Predicate<ITrackCall> isHighPriority = null)
		{
			var service = new BatchedTrackService(server, serviceClient, netStatus, heartBeat, settings, normal, high, isHighPriority);
			// The lock keeps additions to the shared list from overlapping if the handler runs on
			// another thread.
			service.OnCallDropped += (sender, e) => { lock (dropped) { dropped.Add(e); } };
			return service;
		}

		private static string Field(string json, string key)
		{
			using (var document = JsonDocument.Parse(json))
			{
				JsonElement value;
				// Returns the property's text form, so numbers come back as strings like "5", and
				// null when the key is absent.
				return document.RootElement.TryGetProperty(key, out value) ? value.ToString() : null;
			}
		}

		private static string Field(ITrackCall call, string key)
		{
			return Field(call.SerializeData(), key);
		}

		private string[] Sent(int batch, string key)
		{
			// One field from every call in the given server batch, in order, with null for calls
			// that lack it.
			return server.Batches[batch].Select(call => Field(call, key)).ToArray();
		}

		private static bool WaitFor(Func<bool> condition)
		{
			// Polls up to 500 times 10 ms apart, about five seconds, and returns the final check
			// so a timeout shows as false.
			for (int i = 0; i < 500 && !condition(); i++)
			{
				Thread.Sleep(10);
			}
			return condition();
		}

		[Fact]
		public async System.Threading.Tasks.Task LogCallsAreBatchedOnTheHeartbeatAndReachLogMultiWithTheirFields()
		{
			// A 1000 ms interval lets the heartbeat, not SendImmediately, send the batch.
			var service = Service(Settings(1000));

			Assert.Empty((await service.LogCount("start", 5)).Errors);
			await service.LogLevel(3);
			await service.LogEconomy(100, "coins", currencyFlow: "earn");

			// All three calls arrive together as one batch in logging order.
			Assert.True(WaitFor(() => server.Batches.Count == 1));
			var batch = server.Batches[0];
			Assert.Equal(new[] { "count", "level", "economy" }, batch.Select(call => call.TrackType));
			Assert.Equal(new[] { "start", "5" }, new[] { Field(batch[0], "counter"), Field(batch[0], "value") });
			Assert.NotNull(Field(batch[0], "clientDeviceTs"));
			Assert.Equal("3", Field(batch[1], "level"));
			Assert.Equal(new[] { "100", "coins", "earn" }, new[] { "amount1", "currency1", "currencyFlow" }.Select(key => Field(batch[2], key)));
		}

		[Fact]
		public void ThePredicateRoutesCallsAndSendImmediatelySendsHighPriorityFirst()
		{
			// Only payment calls go to the high priority queue.
			var service = Service(Settings(), call => call.TrackType == "payment");
			var sent = new List<TrackBatchEventArgs>();
			service.OnAfterSent += (sender, e) => sent.Add(e);

			service.LogCount("opened");
			service.LogPayment(499, "USD", Provider.Itunes, "t-1");
			service.LogMilestone("tutorial", "done");
			service.SendImmediately();

			// The high priority batch goes first as batch 0. Batch 1 holds the other two, with a
			// null counter for the milestone, which has none.
			Assert.Equal(new[] { "itunes" }, Sent(0, "provider"));
			Assert.Equal(new[] { "opened", null }, Sent(1, "counter"));
			Assert.Equal(new[] { true, false }, sent.Select(e => e.IsHighPriority));
			Assert.Equal(new[] { "payment" }, sent[0].TrackCalls.Select(call => call.TrackType));
			Assert.Equal(new[] { "count", "milestone" }, sent[1].TrackCalls.Select(call => call.TrackType));
		}

		[Fact]
		public void OfflineOrSignedOutBatchesWaitButFailedBatchesAreDroppedAfterTheRetryLimit()
		{
			var settings = Settings();
			settings.NormalPrioritySettings.MaxRetries = 2;
			var service = Service(settings);

			// Offline sends leave the call queued, and these four attempts do not use up retries,
			// as the later successful send shows.
			netStatus.IsOnline = false;
			service.LogCount("waited");
			for (int i = 0; i < 4; i++)
			{
				service.SendImmediately();
			}
			netStatus.IsOnline = true;
			// Online but without user auth, the batch also waits.
			serviceClient.HasUserAuth = false;
			service.SendImmediately();
			Assert.Empty(server.Batches);

			serviceClient.HasUserAuth = true;
			service.SendImmediately();
			Assert.Equal(new[] { "waited" }, Sent(0, "counter"));

			// With the server unavailable every send fails. MaxRetries of 2 tolerates two
			// failures, and the third drops the call with MaxRetriesReached.
			server.Unavailable = true;
			service.LogCount("lost");
			service.SendImmediately();
			service.SendImmediately();
			Assert.Empty(dropped);
			service.SendImmediately();

			Assert.Equal(TrackCallDroppedCause.MaxRetriesReached, Assert.Single(dropped).Cause);
			Assert.Equal("lost", Field(dropped[0].TrackCall, "counter"));
			// Failed attempts are not recorded as batches, so only the earlier successful one
			// remains.
			Assert.Single(server.Batches);
		}

		[Fact]
		public void FloodLimitsAndOnBeforeSendHandlersDropCallsWithTheirCauses()
		{
			var settings = Settings();
			settings.NormalPrioritySettings.MaxBatchSize = 2;
			settings.FloodTimeInMilliseconds = 60000;
			settings.MaxCallsQueuedBeforeFlood = 5;
			settings.MaxCallsSentBeforeFlood = 2;
			settings.MaxBatchesSentBeforeFlood = 2;
			// Limits are batch size 2, and 5 queued calls, 2 sent calls and 2 sent batches per
			// minute. Logging drops f as the sixth queued call. Send one takes a and b, cancels b
			// and sends a. Send two sends c and drops d as the third sent call. Send three drops e
			// as the third batch.
			var service = Service(settings);
			// Cancelling a job drops its call as Canceled with the given reason as CustomCause;
			// flood drops have no custom cause.
			service.OnBeforeSend += (sender, e) =>
			{
				foreach (var job in e.Jobs.Where(job => Field(job.Job, "counter") == "b"))
				{
					job.IsCanceled = true;
					job.CancelReason = "unwanted";
				}
			};

			foreach (string counter in new[] { "a", "b", "c", "d", "e", "f" })
			{
				service.LogCount(counter);
			}
			for (int i = 0; i < 3; i++)
			{
				service.SendImmediately();
			}

			Assert.Equal(new[] { "f", "b", "d", "e" }, dropped.Select(e => Field(e.TrackCall, "counter")));
			Assert.Equal(new[]
			{
				TrackCallDroppedCause.CallsQueuedMaxFloodControl, TrackCallDroppedCause.Canceled,
				TrackCallDroppedCause.CallsSentMaxFloodControl, TrackCallDroppedCause.BatchesSentMaxFloodControl
			}, dropped.Select(e => e.Cause));
			Assert.Equal(new string[] { null, "unwanted", null, null }, dropped.Select(e => e.CustomCause));
			Assert.Equal(new[] { "a", "c" }, server.Batches.Select(batch => Field(batch.Single(), "counter")));
		}

		[Fact]
		public void CallsStoredByOneServiceAreLoadedAndSentByTheNext()
		{
			// Offline, the first service cannot send, so the level call stays in the high file and
			// the count in the normal file.
			netStatus.IsOnline = false;
			var first = Service(Settings(), call => call.TrackType == "level");
			first.LogCount("unsent");
			first.LogLevel(7);
			first.SendImmediately();
			netStatus.IsOnline = true;

			var normal = Storage("normal");
			var high = Storage("high");
			var loaded = new List<ITrackCall>();
			// Handlers are attached before the second service is built, so no load goes unseen.
			normal.OnTrackCallsLoaded += (sender, e) => loaded.Add(e.TrackCall);
			high.OnTrackCallsLoaded += (sender, e) => loaded.Add(e.TrackCall);
			var second = Service(Settings(), normal, high, call => call.TrackType == "level");
			// Loaded calls are not stored a second time
			Assert.Single(File.ReadAllLines(Path.Combine(folder, "normal")));
			second.SendImmediately();

			Assert.Equal(new[] { "count", "level" }, loaded.Select(call => call.TrackType));
			// Loaded calls keep their priority: high sends first with level 7, then normal with
			// the count.
			Assert.Equal(new[] { "7" }, Sent(0, "level"));
			Assert.Equal(new[] { "unsent" }, Sent(1, "counter"));

			loaded.Clear();
			// A third service over the same files loads nothing, since the second sent everything
			// they held.
			Service(Settings(), normal, high);
			Assert.Empty(loaded);
		}

		[Fact]
		public async System.Threading.Tasks.Task SendKeyDeferredAndFlowCallsReachTheInnerService()
		{
			var service = Service(Settings());

			// These calls go to the server as single requests, recorded in Requests rather than
			// Batches; the taxonomy's value appears under kingdom.
			string sendKey = (await service.BuildSendKey("email", new Taxonomy("invite"), toZid: new Zid("42"))).SendKey;
			await service.RebuildSendKey(sendKey, overrideChannel: "sms");
			string batchKey = (await service.InitDeferredTrack(10, 60)).BatchKey;
			// The batch key InitDeferredTrack returned is what SetDeferredTrack sends back.
			await service.SetDeferredTrack(batchKey, new[] { service.GetTrackCallFactory().CreateLevelTrack(2) });
			var flow = await service.GetSandboxAndAnalyticsFlow("app-1");

			Assert.True(flow.IsSandbox);
			Assert.Equal("app-1", flow.AppId);
			var requests = server.Requests;
			Assert.Equal(new[] { "BuildSendKey", "RebuildSendKey", "InitDeferredTrack", "SetDeferredTrack", "GetSandboxAndAnalyticsFlow" },
				requests.Select(request => request.TrackType));
			Assert.Equal(new[] { "email", "invite", "42" }, new[] { "channel", "kingdom", "toZid" }.Select(key => Field(requests[0], key)));
			Assert.Equal(new[] { sendKey, "sms" }, new[] { "sendKeyOld", "overrideChannel" }.Select(key => Field(requests[1], key)));
			Assert.Equal(batchKey, Field(requests[3], "batchKey"));
			Assert.Empty(server.Batches);
		}

		[Fact]
		public async System.Threading.Tasks.Task AFailedBatchThatIsNotRetryableEndsAsSentAndIsNotRetried()
		{
			var service = Service(Settings());
			var sent = new List<TrackBatchEventArgs>();
			service.OnAfterSent += (sender, e) => sent.Add(e);
			var factory = service.GetTrackCallFactory();

			// A call built from text that is not JSON is still accepted alongside a valid level
			// call.
			Assert.True((await service.LogMulti(new[] { factory.FromString("not json", "count"), factory.CreateLevelTrack(1) })).IsSuccessful);
			service.SendImmediately();
			service.SendImmediately();

			// The server's batch holds only the level call, yet OnAfterSent reports both, and the
			// second send neither resends nor drops anything.
			Assert.Equal(new[] { "1" }, Sent(0, "level"));
			Assert.Single(server.Batches);
			Assert.Equal(new[] { "count", "level" }, Assert.Single(sent).TrackCalls.Select(call => call.TrackType));
			Assert.Empty(dropped);
		}

		[Fact]
		public void AFullHighPriorityQueueDropsTheNewCallAsHighPriority()
		{
			var settings = Settings();
			settings.HighPrioritySettings.MaxQueueSize = 1;
			// Every call is high priority and the high queue holds one, so the second level call
			// is refused when logged.
			var service = Service(settings, call => true);

			service.LogLevel(1);
			service.LogLevel(2);

			var drop = Assert.Single(dropped);
			Assert.Equal(TrackCallDroppedCause.QueueSizeExceeded, drop.Cause);
			Assert.True(drop.IsHighPriority);
			Assert.Equal("2", Field(drop.TrackCall, "level"));
		}

		[Fact]
		public void TheQueuedCallsFloodWindowSlidesAndAZeroFloodTimeTurnsItOff()
		{
			var settings = Settings();
			// Allows one queued call per 300 ms window.
			settings.FloodTimeInMilliseconds = 300;
			settings.MaxCallsQueuedBeforeFlood = 1;
			var service = Service(settings);

			service.LogLevel(1);
			service.LogLevel(2);
			// Waiting past the window lets level 3 in, since the window slides from the earlier
			// call.
			Thread.Sleep(400);
			service.LogLevel(3);
			// The setting is read on each call, and a flood time of 0 turns the check off, so 4
			// and 5 are both kept.
			settings.FloodTimeInMilliseconds = 0;
			service.LogLevel(4);
			service.LogLevel(5);
			service.SendImmediately();

			Assert.Equal(new[] { "2" }, dropped.Select(e => Field(e.TrackCall, "level")));
			Assert.Equal(new[] { "1", "3", "4", "5" }, Sent(0, "level"));
		}
	}
}
