using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CeUpgrader;
using CeUpgrader.Flasher;
using CeUpgrader.Models;
using CeUpgrader.Storage;
using DeviceStandIn;
using Xunit;
using static Flashing.Tests.FlashHelpers;

namespace Flashing.Tests
{
	/// <summary>
	/// Flasher and SessionFlasher: which sessions are active as runs start, stop and end, the
	/// concurrency limit across timer passes, the quality check of a resumed send. Each test has
	/// its own stand-in, port (so channel hash) and container file.
	/// </summary>
	public class FlasherFindsTests
	{
		private static Main Main => FlashHelpers.Program.Value;

		private static DeviceState M2State() => new DeviceState { Name = "m2", Settings = new Dictionary<string, object> { ["isUART"] = false } };

		/// <summary>A session taking M2 stand-ins on `server` to 5.2.0.2 in 64-byte blocks.</summary>
		private static Task<Session> M2Session(TcpDeviceServer server, byte[] data, Action<Session> configure, params DeviceState[] states)
			=> NewSession("TcpIpDirect", new Dictionary<string, object> { ["Port"] = server.Port }, "CE838 M2",
				M2Image(data), 64, "5.2.0.2", $"m2-{Guid.NewGuid():N}.json", configure, states);

		/// <summary>Stops the session if it still runs, then waits until its devices' channels are free.</summary>
		private static async Task StopAndWait(Guid session, params DeviceState[] states)
		{
			Main.Flasher.StopFlash(session);
			var hashes = states.Select(s => Main.ConnectionLibProvider.GetSettingsById(s.ConnectionSettingId).Value.Hash).ToList();
			await Until(() => Task.FromResult(!hashes.Any(Main.ConnectionLibProvider.IsBusy)));
		}

		/// <summary>Notes the time of each request a stand-in server receives.</summary>
		private sealed class RequestTimes : TextWriter
		{
			public readonly ConcurrentQueue<DateTime> Times = new ConcurrentQueue<DateTime>();
			public override Encoding Encoding => Encoding.UTF8;
			public override void WriteLine(string value)
			{
				if (value.StartsWith("<<"))
					Times.Enqueue(DateTime.Now);
			}
		}

		[Fact]
		public async Task ConcurrentStartsOfOneSessionStartItOnce()
		{
			using var server = Serve(new M2Device());
			var state = M2State();
			var session = await M2Session(server, Bytes(128), null, state);
			var starts = await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => Task.Run(() => Main.Flasher.StartFlash(session.Guid, default))));
			Assert.Single(starts, r => r.IsSuccess);
			await StopAndWait(session.Guid, state);
		}

		[Fact]
		public async Task ActiveSessionsEnumerateWhileAnotherSessionStarts()
		{
			using var server = Serve(new M2Device());
			var first = M2State();
			var second = M2State();
			var one = await M2Session(server, Bytes(128), null, first);
			var two = await M2Session(server, Bytes(128), null, second);
			Assert.True((await Main.Flasher.StartFlash(one.Guid, default)).IsSuccess);
			using (var sessions = Main.Flasher.ActiveSessions.GetEnumerator())
			{
				Assert.True(sessions.MoveNext());
				Assert.True((await Main.Flasher.StartFlash(two.Guid, default)).IsSuccess);
				while (sessions.MoveNext()) { }
			}
			await StopAndWait(one.Guid, first);
			await StopAndWait(two.Guid, second);
		}

		[Fact]
		public async Task SessionStartedAgainRightAfterStopStaysActive()
		{
			// M1's init pause (5 s) does not end on a stop, so the stopped run ends after the new
			// run has started; the new run must stay active and stoppable.
			var data = Bytes(512);
			var vectors = Bytes(112);
			using var server = Serve(new M1Device { Version = "1.2.3.0", VersionAfterUpdate = "1.3.0.0", Address = 123456789 });
			var state = new DeviceState { Name = "m1", Settings = new Dictionary<string, object> { ["IECAddress"] = "123456789" } };
			var session = await NewSession("TcpIpDirect", new Dictionary<string, object> { ["Port"] = server.Port }, "CE838 M1",
				M1Hex(data, vectors), 256, "1.3.0.0", $"m1-{Guid.NewGuid():N}.json", null, state);
			var flasher = Main.Flasher;
			Assert.True((await flasher.StartFlash(session.Guid, default)).IsSuccess);
			await Until(async () => (await Stored(state)).CurrentAction is { Action: ActionsEnum.AskVersion, State: ActionStateEnum.Done });
			Assert.True(flasher.StopFlash(session.Guid).IsSuccess);
			Assert.True((await flasher.StartFlash(session.Guid, default)).IsSuccess);
			// The stopped run leaves the device Cancelled at Init; the new run takes it up from there.
			await Until(async () => (await Stored(state)) is { ErrorsState: ErrorsStateEnum.InProgress, CurrentAction.Action: ActionsEnum.Init });
			await Task.Delay(500);
			Assert.True(flasher.IsActiveSession(session.Guid));
			Assert.True(flasher.StopFlash(session.Guid).IsSuccess);
			await StopAndWait(session.Guid, state);
		}

		[Fact]
		public async Task CompletedTimerSessionTakesACancel()
		{
			var state = M2State();
			state.ErrorsState = ErrorsStateEnum.Updated;
			using var server = Serve(new M2Device());
			var session = await M2Session(server, Bytes(128), s => s.Settings.TimeToShare = TimeSpan.FromMinutes(1), state);
			var stored = (await Main.SessionProvider.GetSessionAsync(session.Guid, default)).Value;
			var flasher = new SessionFlasher(stored, Main.ConnectionLibProvider, Main.DevicesProvider, Main.DynamicLibStorage, Main.LoggerFactory);
			using var cancel = new CancellationTokenSource();
			await flasher.StartFlash(cancel.Token);
			cancel.Cancel();
		}

		[Fact]
		public async Task TimerPassesKeepTheThreadCount()
		{
			// ThreadCount 1, two channels: the first pass is stopped by the timer while the second
			// channel waits for the slot. No later pass may then talk to both stand-ins at once
			// (a group's first request comes 3 s, the channel's pause, after it takes the slot).
			var data = Bytes(64 * 40);
			using var serverA = Serve(new M2Device());
			using var serverB = Serve(new M2Device());
			var timesA = new RequestTimes();
			var timesB = new RequestTimes();
			serverA.Log = timesA;
			serverB.Log = timesB;
			var stateA = M2State();
			var stateB = M2State();
			var session = await M2Session(serverA, data, s =>
			{
				s.Settings.ThreadCount = 1;
				s.Settings.TimeToShare = TimeSpan.FromSeconds(5);
				s.ProtocolSettings.Timeout = TimeSpan.FromSeconds(1);
			}, stateA);
			var channel = Main.ConnectionLibProvider.CreateDefaultConnectionSettings("TcpIpDirect").Value;
			Main.ConnectionLibProvider.AddSettings(channel);
			Assert.True(Main.ConnectionLibProvider.PutConnectionSettings(channel.Id, "CE838 M2",
				new Dictionary<string, object> { ["Port"] = serverB.Port }).IsSuccess);
			stateB.ConnectionSettingId = channel.Id;
			Assert.True((await Main.DevicesProvider.AddDevicesAsync(session.Guid, new[] { stateB }, default)).IsSuccess);

			bool together() => timesA.Times.Any(a => timesB.Times.Any(b => (a - b).Duration() < TimeSpan.FromSeconds(1)));
			Assert.True((await Main.Flasher.StartFlash(session.Guid, default)).IsSuccess);
			await Until(() => Task.FromResult(together()), 17);
			await StopAndWait(session.Guid, stateA, stateB);
			Assert.NotEmpty(timesA.Times);
			Assert.False(together());
		}

		[Fact]
		public async Task ResumedSendIsCheckedAfterBlocksBeforeCheckBlocks()
		{
			// The stand-in holds blocks 0-98 of an earlier upload: init resumes at the last one, 98,
			// so block 100 is only the third block sent, and the first check comes at block 198.
			var data = Bytes(64 * 101);
			var device = new M2Device();
			var earlier = Plugin("CE838 M2", device, M2Image(data), 64);
			Assert.Equal(0, (await earlier.RequestInit(default)).Value);
			for (int block = 0; block < 99; block++)
				Assert.True((await earlier.RequestSendBlock(block, default)).IsSuccess);
			using var server = Serve(device);
			var state = M2State();
			var session = await M2Session(server, data, s =>
			{
				s.Settings.BlocksBeforeCheck = 100;
				s.Settings.RetryToUpdateDevice = 2;
				s.ProtocolSettings.Timeout = TimeSpan.FromSeconds(1);
			}, state);
			var flashed = (await Run(session.Guid, state))[0];
			Assert.Equal(ErrorsStateEnum.Updated, flashed.ErrorsState);
			Assert.Equal(data, device.Image);
		}
	}
}
