using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using CeUpgrader;
using CeUpgrader.Models;
using CeUpgrader.Storage;
using CeUpgraderWeb.Workers;
using DeviceStandIn;
using Xunit;
using static Flashing.Tests.FlashHelpers;

namespace Flashing.Tests
{
	/// <summary>
	/// Each way of running a session, through Flasher with a device plug-in loaded by the program
	/// and a stand-in device served over TcpIpDirect (M2 mostly: it answers every step at once).
	/// A block dropped and resent in the missed-block round is FlashingTests' flash tests. Each
	/// test has its own stand-in, port (so channel hash) and container file, so these run beside
	/// FlashingTests.
	/// </summary>
	public class VariantTests
	{
		private static byte[] Data(int count) => System.Security.Cryptography.RandomNumberGenerator.GetBytes(count);

		/// <summary>A session taking the M2 stand-ins on `server` (1.0.0.0 unless set) to 5.2.0.2 in 64-byte blocks.</summary>
		private static async Task<(Guid Guid, DeviceState[] Devices)> M2Session(TcpDeviceServer server, byte[] data,
			Action<Session> configure = null, int devices = 1)
		{
			var states = Enumerable.Range(0, devices)
				.Select(i => new DeviceState
				{
					Name = "m2-" + i, Settings = new Dictionary<string, object> { ["isUART"] = false }, IsIECDirectAccess = server.Device.IecDirectAccess
				}).ToArray();
			var session = await NewSession("TcpIpDirect", new Dictionary<string, object> { ["Port"] = server.Port }, "CE838 M2",
				M2Image(data), 64, "5.2.0.2", $"m2-{Guid.NewGuid():N}.json", configure, states);
			return (session.Guid, states);
		}

		private static async Task<DeviceState> FlashM2(M2Device device, byte[] data, Action<Session> configure = null)
		{
			using var server = Serve(device);
			var (guid, states) = await M2Session(server, data, configure);
			return (await Run(guid, states))[0];
		}

		[Fact]
		public async Task EqualVersionGetsNoBlocksUnlessForceUpdate()
		{
			var firmware = Data(300);
			var device = new CoordinatorDevice { Version = "2.3.4.5", VersionAfterUpdate = "2.3.4.5" };
			using var server = Serve(device);
			var port = new Dictionary<string, object> { ["Port"] = server.Port };
			var equal = await FlashThrough("TcpIpDirect", port, "CE838 Coordinator", firmware, 128, "2.3.4.5",
				new Dictionary<string, object>(), container: "equal.json");
			Assert.Equal(ErrorsStateEnum.EqualVersion, equal.ErrorsState);
			Assert.Empty(device.Image);

			var forced = await FlashThrough("TcpIpDirect", port, "CE838 Coordinator", firmware, 128, "2.3.4.5",
				new Dictionary<string, object>(), configure: s => s.Settings.ForceUpdate = true, container: "equal.json");
			Assert.Equal(ErrorsStateEnum.Updated, forced.ErrorsState);
			Assert.Equal(firmware, device.Image);
		}

		[Fact]
		public async Task ForceClearClearsBeforeInit()
		{
			// The stand-in holds a whole earlier upload of the image: without a clear, init resumes
			// after it and block 0 is never sent again; a clear first makes init start from block 0.
			var data = Data(128);
			var device = new M2Device();
			var earlier = Plugin("CE838 M2", device, M2Image(data), 64);
			Assert.Equal(0, (await earlier.RequestInit(default)).Value);
			Assert.True((await earlier.RequestSendBlock(0, default)).IsSuccess);
			Assert.True((await earlier.RequestSendBlock(1, default)).IsSuccess);
			device.DropBlocks.Add(0);

			var state = await FlashM2(device, data, s => s.Settings.ForceClear = true);
			Assert.Equal(ErrorsStateEnum.Updated, state.ErrorsState);
			Assert.Empty(device.DropBlocks);
		}

		[Fact]
		public async Task StoppedSessionResumesFromLastBlock()
		{
			var data = Data(64 * 16);
			var device = new M2Device();
			using var server = Serve(device);
			var (guid, states) = await M2Session(server, data);
			var main = FlashHelpers.Program.Value;
			Assert.True((await main.Flasher.StartFlash(guid, default)).IsSuccess);
			await Until(async () => (await Stored(states[0])).LastBlock >= 4);
			Assert.True(main.Flasher.StopFlash(guid).IsSuccess);
			var hash = main.ConnectionLibProvider.GetSettingsById(states[0].ConnectionSettingId).Value.Hash;
			await Until(() => Task.FromResult(!main.ConnectionLibProvider.IsBusy(hash)));
			var stopped = await Stored(states[0]);
			Assert.Equal(ErrorsStateEnum.Cancelled, stopped.ErrorsState);
			Assert.Equal(ActionsEnum.SendMainBlocks, stopped.CurrentAction.Action);
			Assert.InRange(stopped.LastBlock, 4, 14);

			// A block before the saved LastBlock sent again would be dropped (and leave this set).
			device.DropBlocks.UnionWith(Enumerable.Range(0, stopped.LastBlock));
			var resumed = (await Run(guid, states))[0];
			Assert.Equal(ErrorsStateEnum.Updated, resumed.ErrorsState);
			Assert.Equal(stopped.LastBlock, device.DropBlocks.Count);
			Assert.Equal(data, device.Image);
		}

		[Fact]
		public async Task SilentDeviceEndsAtTriesLimit()
		{
			var state = await FlashM2(new M2Device { Silent = true }, Data(128), s =>
			{
				s.Settings.RetryToUpdateDevice = 2;
				s.ProtocolSettings.Timeout = TimeSpan.FromSeconds(1);
			});
			Assert.Equal(ErrorsStateEnum.TriesLimit, state.ErrorsState);
			Assert.Equal(2, state.TriesToUpdate);
		}

		[Fact]
		public async Task AskVersionOnlySendsNoBlock()
		{
			var device = new M2Device();
			var state = await FlashM2(device, Data(128), s => s.Settings.AskVersionOnly = true);
			Assert.Equal(ErrorsStateEnum.AskVersionOnly, state.ErrorsState);
			Assert.Equal("1.0.0.0", state.VersionInitial.ToString());
			Assert.Empty(device.Image);
		}

		[Fact]
		public async Task DeferredApplyGoesToTheGroupTogether()
		{
			// Two devices on one channel (one stand-in, met twice): neither apply is sent before both
			// have their blocks, and the versions are read once the deferred time has passed (a
			// short one: the program checks it every 5 minutes once the group is applied).
			var deferred = TimeSpan.FromMilliseconds(1);
			var device = new M2Device();
			using var server = Serve(device);
			var (guid, states) = await M2Session(server, Data(128), s =>
			{
				s.Settings.DeferredApplyTime = deferred;
				s.ProtocolSettings.Timeout = TimeSpan.FromSeconds(1);
			}, devices: 2);
			var ended = await Run(guid, states);
			var blocksSent = ended.Max(d => d.MainBlocksSendDateTime);
			Assert.All(ended, d =>
			{
				Assert.Equal(ErrorsStateEnum.Updated, d.ErrorsState);
				Assert.True(d.ApplySendDateTime > blocksSent);
				Assert.True(d.NewVersionGetDateTime >= d.ApplySendDateTime + deferred);
			});
		}

		[Fact]
		public async Task TimeToShareStopsAndRestartsPasses()
		{
			// Each pass first waits the channel's 3 s connection pause, so a pass is 5 s.
			var share = TimeSpan.FromSeconds(5);
			var device = new M2Device();
			using var server = Serve(device);
			var (guid, states) = await M2Session(server, Data(64 * 8), s =>
			{
				s.Settings.TimeToShare = share;
				s.ProtocolSettings.Timeout = TimeSpan.FromSeconds(1);
			});
			var watch = Stopwatch.StartNew();
			var state = (await Run(guid, states))[0];
			Assert.Equal(ErrorsStateEnum.Updated, state.ErrorsState);
			Assert.True(watch.Elapsed > 2 * share);
			// Started again with nothing left to do, it ends at once.
			watch.Restart();
			await Run(guid, states);
			Assert.False(FlashHelpers.Program.Value.Flasher.IsActiveSession(guid));
			Assert.True(watch.Elapsed < share);
		}

		[Fact]
		public async Task SecondSessionOnABusyChannelWaits()
		{
			// Both sessions reach the one stand-in: the second reads its version only after the
			// first has updated it, so it finds the version equal.
			var device = new M2Device();
			using var server = Serve(device);
			var data = Data(128);
			var first = await M2Session(server, data);
			var second = await M2Session(server, data);
			var flasher = FlashHelpers.Program.Value.Flasher;
			Assert.True((await flasher.StartFlash(first.Guid, default)).IsSuccess);
			var waited = (await Run(second.Guid, second.Devices))[0];
			var updated = await Stored(first.Devices[0]);
			Assert.Equal(ErrorsStateEnum.Updated, updated.ErrorsState);
			Assert.Equal(ErrorsStateEnum.EqualVersion, waited.ErrorsState);
			Assert.True(waited.InitVersionGetDateTime >= updated.NewVersionGetDateTime);
		}

		[Fact]
		public async Task IecDirectAccessDeviceIsFlashed()
		{
			var data = Data(128);
			var device = new M2Device { IecDirectAccess = true };
			var state = await FlashM2(device, data);
			Assert.Equal(ErrorsStateEnum.Updated, state.ErrorsState);
			Assert.Equal(data, device.Image);
		}

		[Fact]
		public async Task AutoStartSessionStartsWithTheProgram()
		{
			var device = new M2Device();
			using var server = Serve(device);
			var (_, states) = await M2Session(server, Data(128), s => s.Settings.AutoStart = true);
			// The program's start: the web host's worker builds its own Main and starts stored sessions.
			_ = new UpdaterWorker();
			await Until(async () => (await Stored(states[0])).ErrorsState == ErrorsStateEnum.Updated);
			Assert.Equal(ErrorsStateEnum.Updated, (await Stored(states[0])).ErrorsState);
		}
	}
}
