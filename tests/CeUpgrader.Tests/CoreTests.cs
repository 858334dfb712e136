using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CeUpgrader;
using CeUpgrader.Models;
using CeUpgrader.Statistics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CeUpgrader.Tests
{
	/// <summary>
	/// One program core for all tests, working in a fresh folder that holds the built plug-ins.
	/// </summary>
	public class CoreFixture : IDisposable
	{
		public Main Main { get; }

		public CoreFixture()
		{
			var dir = Directory.CreateTempSubdirectory("ceupgrader").FullName;
			// Links, not copies: the loaders find the built plug-ins through the working folder's
			// Comm and Devices.
			foreach (var folder in new[] { "Comm", "Devices" })
				Directory.CreateSymbolicLink(Path.Combine(dir, folder), Path.Combine(AppContext.BaseDirectory, folder));
			// Set before Main is built, so what it keeps relative to the working folder lands in
			// the fresh one.
			Directory.SetCurrentDirectory(dir);
			Main = new Main();
			WriteContainer("c1.json", "1.0.0.1");
			WriteContainer("c2.json", "1.0.0.2");
		}

		/// <summary>
		/// Name must be a loaded device library; the session tests check it as DeviceLibName.
		/// Firmware is 100 zero bytes in 64-byte blocks, i.e. 64 + 36.
		/// </summary>
		public static void WriteContainer(string name, string version) =>
			File.WriteAllText(Path.Combine(DirectoryPaths.ContainersFolderPath, name),
				$"{{\"Name\":\"CE838 Coordinator\",\"Version\":\"{version}\",\"Author\":\"test\",\"CreationDate\":\"2026-01-01T00:00:00Z\",\"BlockSize\":64,\"Firmware\":\"{Convert.ToBase64String(new byte[100])}\"}}");

		public async Task<Guid> NewSession(string container = "c1.json")
		{
			var session = Main.SessionProvider.CreateSession("s", container).Value;
			return (await Main.SessionProvider.AddSessionAsync(session, CancellationToken.None)).Value.Guid;
		}

		public void Dispose() => Main.Dispose();
	}

	public class CoreTests : IClassFixture<CoreFixture>
	{
		private readonly CoreFixture _f;
		private readonly CancellationToken _t = CancellationToken.None;
		public CoreTests(CoreFixture f) => _f = f;

		[Fact]
		public async Task Session_IsCreatedReadChangedDroppedAndRemoved()
		{
			var sessions = _f.Main.SessionProvider;
			var guid = await _f.NewSession();
			var model = (await sessions.GetSessionModelAsync(guid, _t)).Value;
			Assert.Equal("c1.json", model.FirmwareName);
			Assert.Equal("CE838 Coordinator", model.DeviceLibName);

			var device = new DeviceState { Name = "d", LastBlock = 5, ErrorsState = ErrorsStateEnum.Updated };
			await _f.Main.DevicesProvider.AddDevicesAsync(guid, new[] { device }, _t);
			// Changing the container resets the session's devices: block 0, no error state, with
			// the name kept.
			Assert.Equal("c2.json", (await sessions.ChangeContainerAsync(guid, "c2.json", _t)).Value.FirmwareName);
			var dropped = (await _f.Main.DevicesProvider.GetDeviceAsync(device.Guid, _t)).Value;
			Assert.Equal((0, ErrorsStateEnum.None, "d"), (dropped.LastBlock, dropped.ErrorsState, dropped.Name));

			// Removing the session also removes its devices.
			Assert.True((await sessions.RemoveSessionAsync(guid, _t)).IsSuccess);
			Assert.True((await sessions.GetSessionModelAsync(guid, _t)).IsFailure);
			Assert.True((await _f.Main.DevicesProvider.GetDeviceAsync(device.Guid, _t)).IsFailure);
		}

		[Fact]
		public void Container_OutsideContainersFolder_IsRefused()
		{
			// A valid container one level up, so only the ".." path makes the first CreateSession
			// fail. The second fails for a name with no file.
			File.WriteAllText(Path.Combine(DirectoryPaths.FramePath, "outside.json"), File.ReadAllText(DirectoryPaths.ContainersFolderPath + "c1.json"));
			Assert.True(_f.Main.SessionProvider.CreateSession("s", "../outside.json").IsFailure);
			Assert.True(_f.Main.SessionProvider.CreateSession("s", "missing.json").IsFailure);
		}

		[Fact]
		public async Task Devices_AreAddedChangedAndRemoved()
		{
			var devices = _f.Main.DevicesProvider;
			var guid = await _f.NewSession();
			var added = (await devices.AddDevicesAsync(guid, new[] { new DeviceState { Name = "a" }, new DeviceState { Name = "b" } }, _t)).Value.ToList();
			// Creation times rise in the order the devices were given.
			Assert.True(added[1].DeviceCreateDateTime > added[0].DeviceCreateDateTime);

			// Settings = { ... } fills the dictionary the DTO already holds rather than assigning
			// one, so Settings must not be null.
			var dto = new DeviceInfoDTO { Guid = added[0].Guid, Name = "a2", ConnectionSettingId = 7, Settings = { ["IECAddress"] = "123" } };
			await devices.PutDeviceAsync(dto, _t);
			var changed = (await devices.GetDeviceAsync(added[0].Guid, _t)).Value;
			Assert.Equal(("a2", 7, "123"), (changed.Name, changed.ConnectionSettingId, changed.Settings["IECAddress"].ToString()));

			changed.CurrentAction = new CurrentAction { Action = ActionsEnum.SendMainBlocks, State = ActionStateEnum.Done };
			changed.VersionInitial = new CeUpgraderCommon.DeviceVersion("1", "2", "3", "4");
			await devices.PutDeviceAsync(changed, _t);
			var stored = (await devices.GetDeviceAsync(added[0].Guid, _t)).Value;
			Assert.Equal(ActionsEnum.SendMainBlocks, stored.CurrentAction.Action);
			Assert.Equal("1.2.3.4", stored.VersionInitial.ToString());

			await devices.RemoveDevicesAsync(guid, new[] { added[0].Guid }, _t);
			Assert.True((await devices.GetDeviceAsync(added[0].Guid, _t)).IsFailure);
			Assert.Single((await _f.Main.SessionProvider.GetSessionModelAsync(guid, _t)).Value.DeviceStates);
		}

		[Fact]
		public void ChannelSettings_HashBusyFreeAndRemove()
		{
			var channels = _f.Main.ConnectionLibProvider;
			var settings = channels.CreateDefaultConnectionSettings("TcpIpDirect").Value;
			channels.AddSettings(settings);
			var changed = channels.PutConnectionSettings(settings.Id, "ch", new Dictionary<string, object> { ["Port"] = 6001 }).Value;
			// Changing Port changes the hash, and the stored settings carry the new one.
			Assert.NotEqual(settings.Hash, changed.Hash);
			Assert.Equal(changed.Hash, channels.GetSettingsById(settings.Id).Value.Hash);

			// A lookup by hash hands the settings out and marks the hash busy. A second lookup and
			// removal both fail until FreeHash.
			Assert.Single(channels.GetSettingsByHash(changed.Hash).Value);
			Assert.True(channels.IsBusy(changed.Hash));
			Assert.True(channels.GetSettingsByHash(changed.Hash).IsFailure);
			Assert.True(channels.RemoveSettings(settings.Id).IsFailure);

			channels.FreeHash(changed.Hash);
			Assert.True(channels.RemoveSettings(settings.Id).IsSuccess);
			Assert.True(channels.GetSettingsById(settings.Id).IsFailure);
			// With nothing stored, a lookup by hash gives an empty list, not a failure.
			Assert.Empty(channels.GetSettingsByHash(changed.Hash).Value);
			Assert.False(channels.IsBusy(changed.Hash));
		}

		[Fact]
		public async Task ProtocolAndSessionSettings_AreChanged()
		{
			var guid = await _f.NewSession();
			var settings = _f.Main.SettingsProvider;
			// The timeout is given as a "hh:mm:ss" string and read as 3 seconds.
			await settings.PutProtocolSettingsAsync(guid, new Dictionary<string, object> { ["Timeout"] = "00:00:03" }, _t);
			var session = (await _f.Main.SessionProvider.GetSessionAsync(guid, _t)).Value;
			Assert.Equal(TimeSpan.FromSeconds(3), session.ProtocolSettings.Timeout);

			var dto = new SessionSettingsDTO { Guid = session.Settings.Guid, ForceUpdate = true, BlocksBeforeCheck = 7 };
			Assert.True((await settings.PutSessionSettingsAsync(dto, _t)).IsSuccess);
			var stored = (await _f.Main.SessionProvider.GetSessionModelAsync(guid, _t)).Value.SessionSettings;
			// 7u gives the expected tuple the stored uint, so both sides have the same type.
			Assert.Equal((true, 7u), (stored.ForceUpdate, stored.BlocksBeforeCheck));
		}

		[Fact]
		public async Task Statistics_ComparedAgainstSnapshot()
		{
			var guid = await _f.NewSession();
			// The daily snapshot, as the statistics timer saves it.
			await _f.Main.StatisticsProvider.SaveStatistics(await _f.Main.FlasherStatistic.GrabStatistics(_t), _t);
			await _f.Main.DevicesProvider.AddDevicesAsync(guid, new[]
			{
				new DeviceState { ErrorsState = ErrorsStateEnum.Updated, RequestsAll = 10, RequestsErrors = 2 },
				new DeviceState { ErrorsState = ErrorsStateEnum.TriesLimit, RequestsAll = 5 },
			}, _t);
			var stat = (await _f.Main.FlasherStatistic.GrabStatistics(guid, _t)).Value;
			// Two devices: one Updated, one TriesLimit counted as an error. Sent is 10 + 5 = 15,
			// unanswered is 2.
			Assert.Equal((2, 1, 1, 15, 2), (stat.DeviceAll, stat.UpdatedDevicesAll, stat.ErrorsAll, stat.PacketsSendAll, stat.PacketNoAskAll));
			// The snapshot came before both devices, so the day's counts equal these totals.
			Assert.Equal((1, 15, 2), (stat.UpdatedDevicesByDay, stat.PacketsSendByDay, stat.PacketsNoAckByDay));
		}

		[Fact]
		public void Loaders_FindAndCreatePlugins()
		{
			var libs = _f.Main.DynamicLibStorage;
			Assert.Contains("TcpIpDirect", libs.ConnectionFactory.GetLoadedLibsNames());
			Assert.Contains("CE838 Coordinator", libs.DeviceFactory.GetLoadedLibsNames());
			Assert.True(libs.ConnectionFactory.CreateConnection("TcpIpDirect", null).IsSuccess);
			Assert.True(libs.DeviceFactory.CreateDeviceLib("CE838 Coordinator", null, null).IsSuccess);
			// An unknown name gives a failed result rather than an exception.
			Assert.True(libs.ConnectionFactory.CreateConnection("missing", null).IsFailure);
			Assert.Contains("TcpIpDirect", libs.GetRequiredSettings().Keys);
		}
	}
}
