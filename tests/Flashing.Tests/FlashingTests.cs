using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CeUpgrader;
using CeUpgrader.Models;
using CeUpgraderCommon;
using DeviceStandIn;
using Newtonsoft.Json;
using Xunit;

namespace Flashing.Tests
{
	/// <summary>
	/// Each device plug-in, loaded from Devices/ by the program, flashes a stand-in device through
	/// Flasher / SessionFlasher / Device over the TcpIpDirect channel; one block is dropped by the
	/// device so the missed-block round runs. Then plug-in faults, talking to the stand-in
	/// in-process. One class: the tests share the current directory, the Sessions database and
	/// 014's static state.
	/// </summary>
	public class FlashingTests
	{
		private static readonly Lazy<Main> Program = new Lazy<Main>(() =>
		{
			var folder = Directory.CreateTempSubdirectory("flashing-tests").FullName;
			foreach (var sub in new[] { "Comm", "Devices" })
			{
				Directory.CreateDirectory(Path.Combine(folder, sub));
				foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, sub)))
					File.Copy(file, Path.Combine(folder, sub, Path.GetFileName(file)));
			}
			Directory.SetCurrentDirectory(folder);
			return new Main();
		});

		private static readonly Random Random = new Random(4);

		private static byte[] Bytes(int count)
		{
			var bytes = new byte[count];
			Random.NextBytes(bytes);
			return bytes;
		}

		[Fact]
		public async Task CoordinatorIsFlashed()
		{
			var firmware = Bytes(300);
			var device = new CoordinatorDevice { Version = "1.0.0.0", VersionAfterUpdate = "2.3.4.5" };
			await Flash(device, "CE838 Coordinator", firmware, 128, "2.3.4.5", new Dictionary<string, object>());
			Assert.Equal(firmware, device.Image);
		}

		[Fact]
		public async Task M1IsFlashed()
		{
			var data = Bytes(512);
			var vectors = Bytes(112);
			var hex = new StringBuilder();
			for (int i = 0; i < data.Length; i += 16)
				hex.Append(HexLine(0x4000 + i, data[i..(i + 16)]));
			for (int i = 0; i < vectors.Length; i += 16)
				hex.Append(HexLine(0xFF90 + i, vectors[i..(i + 16)]));
			hex.Append(":00000001FF\r\n");
			var device = new M1Device { Version = "1.2.3.0", VersionAfterUpdate = "1.3.0.0", Address = 123456789 };
			await Flash(device, "CE838 M1", Encoding.ASCII.GetBytes(hex.ToString()), 256, "1.3.0.0",
				new Dictionary<string, object> { ["IECAddress"] = "123456789" });
			Assert.Equal(vectors.Concat(data), device.Image);
		}

		[Fact]
		public async Task M2IsFlashed()
		{
			var data = Bytes(128);
			var device = new M2Device { Version = "5.1.0.2" };
			await Flash(device, "CE838 M2", M2Image(data), 64, "5.2.0.2", new Dictionary<string, object> { ["isUART"] = false });
			Assert.Equal(data, device.Image);
		}

		[Fact]
		public async Task McpIsFlashed()
		{
			var data = Bytes(256);
			var device = new McpDevice { Version = "3.1.7.9", Address = 4660 };
			await Flash(device, "Device_MCP", McpImage(data), 128, "3.2.8.9",
				new Dictionary<string, object> { ["mcpMac"] = 4660 });
			Assert.Equal(data, device.Image);
		}

		[Fact]
		public async Task M2DeferredApplyTakesSeconds()
		{
			var m2 = Plugin("CE838 M2", new M2Device { Version = "5.1.0.2" }, M2Image(Bytes(128)), 64);
			Assert.Equal(0, (await m2.RequestInit(default)).Value);
			Assert.True((await m2.RequestSendBlock(0, default)).IsSuccess);
			Assert.True((await m2.RequestSendBlock(1, default)).IsSuccess);
			Assert.True((await m2.RequestApply(TimeSpan.FromSeconds(1), default)).IsSuccess);
			await Task.Delay(1500);
			Assert.Equal("5.2.0.2", (await m2.RequestVersion(default)).Value.ToString());
		}

		[Fact]
		public async Task McpAppliesAfterAnEarlierApplyError()
		{
			var mcp = Plugin("Device_MCP", new McpDevice { Address = 4660 }, McpImage(Bytes(256)), 128);
			await mcp.ConnectToDevice(new DeviceInfo { Settings = { ["mcpMac"] = 4660 } }, default);
			Assert.Equal(0, (await mcp.RequestInit(default)).Value);
			Assert.True((await mcp.RequestSendBlock(0, default)).IsSuccess);
			Assert.True((await mcp.RequestApply(TimeSpan.Zero, default)).IsFailure);
			Assert.True((await mcp.RequestSendBlock(1, default)).IsSuccess);
			Assert.True((await mcp.RequestApply(TimeSpan.Zero, default)).IsSuccess);
		}

		[Fact]
		public async Task McpReadsAMissedBlockMapOfExactly128Bytes()
		{
			var mcp = Plugin("Device_MCP", new McpDevice { Address = 4660 }, McpImage(Bytes(1024 * 128)), 128);
			await mcp.ConnectToDevice(new DeviceInfo { Settings = { ["mcpMac"] = 4660 } }, default);
			Assert.Equal(0, (await mcp.RequestInit(default)).Value);
			foreach (var block in Enumerable.Range(0, 1024).Where(b => b != 5))
				Assert.True((await mcp.RequestSendBlock(block, default)).IsSuccess);
			var missed = await mcp.RequestMissedBlocks(default);
			Assert.True(missed.IsSuccess);
			Assert.Equal(5, missed.Value.First());
		}

		/// <summary>Header (CRC-32, size, Id 5 Ver 2 Var 0 Hard 2 Fmt 1, integrity), one region, trailer.</summary>
		private static byte[] M2Image(byte[] data)
		{
			var crc = BitConverter.GetBytes(StandInDevice.Crc32(data));
			return new byte[] { 0, 0 }.Concat(crc).Concat(BitConverter.GetBytes(data.Length))
				.Concat(new byte[] { 5, 2, 0, 2, 1 }).Concat(crc)
				.Concat(BitConverter.GetBytes(0x08004000)).Concat(BitConverter.GetBytes(data.Length)).Concat(data)
				.Concat(new byte[4]).ToArray();
		}

		/// <summary>54-byte header: format 1, 46-byte descriptor (V0 3, V1 2, V2 8, data length, data CRC), then data.</summary>
		private static byte[] McpImage(byte[] data)
		{
			var image = new byte[54];
			image[0] = 1;
			image[6] = 46;
			image[8] = 3;
			image[10] = 2;
			image[12] = 8;
			BitConverter.GetBytes(data.Length).CopyTo(image, 26);
			BitConverter.GetBytes(StandInDevice.Crc16(data, 0xFFFF)).CopyTo(image, 30);
			return image.Concat(data).ToArray();
		}

		/// <summary>The plug-in as the program loaded it, talking to the stand-in in-process.</summary>
		private static IDeviceLib Plugin(string name, StandInDevice device, byte[] firmware, int blockSize)
		{
			var factory = Program.Value.DynamicLibStorage.DeviceFactory;
			var plugin = (IDeviceLib)Activator.CreateInstance(factory.GetLibType(name).Value, new StandInChannel(device), null);
			plugin.Settings = (ProtocolSettings)Activator.CreateInstance(factory.GetLibSettingsType(name).Value);
			plugin.Settings.Timeout = TimeSpan.FromSeconds(1);
			Assert.True(plugin.LoadContainer(new FirmwareContainer { FirmwareBytesMemory = firmware, BlockSize = blockSize }).IsSuccess);
			return plugin;
		}

		private static string HexLine(int address, byte[] data)
		{
			var record = new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, 0 }.Concat(data).ToList();
			record.Add((byte)-record.Sum(b => b));
			return ":" + Convert.ToHexString(record.ToArray()) + "\r\n";
		}

		/// <summary>
		/// Container, channel, session and device made through the program's providers, then
		/// StartFlash; the device must end Updated.
		/// </summary>
		private static async Task Flash(StandInDevice device, string libName, byte[] firmware, int blockSize, string version,
			Dictionary<string, object> deviceSettings)
		{
			var main = Program.Value;
			device.DropBlocks.Add(1);
			using var server = new TcpDeviceServer(device, 0);
			server.Start();

			var container = libName.Replace(' ', '_') + ".json";
			File.WriteAllText(Path.Combine("Containers", container), JsonConvert.SerializeObject(new
			{
				Name = libName, Version = version, Author = "tests", CreationDate = DateTime.Now, BlockSize = blockSize,
				Firmware = Convert.ToBase64String(firmware)
			}));
			var channel = main.ConnectionLibProvider.CreateDefaultConnectionSettings("TcpIpDirect").Value;
			main.ConnectionLibProvider.AddSettings(channel);
			Assert.True(main.ConnectionLibProvider.PutConnectionSettings(channel.Id, libName,
				new Dictionary<string, object> { ["Port"] = server.Port }).IsSuccess);

			var session = main.SessionProvider.CreateSession(libName, container).Value;
			session.Settings.ApplyWaitTime = TimeSpan.Zero;
			session.ProtocolSettings.Timeout = TimeSpan.FromSeconds(2);
			await main.SessionProvider.AddSessionAsync(session, default);
			var state = new DeviceState
			{
				Name = libName, ConnectionSettingId = channel.Id, Settings = deviceSettings, IsIECDirectAccess = device.IecDirectAccess
			};
			Assert.True((await main.DevicesProvider.AddDevicesAsync(session.Guid, new[] { state }, default)).IsSuccess);

			Assert.True((await main.Flasher.StartFlash(session.Guid, default)).IsSuccess);
			for (int i = 0; i < 600 && main.Flasher.IsActiveSession(session.Guid); i++)
				await Task.Delay(200);
			var flashed = (await main.DevicesProvider.GetDeviceAsync(state.Guid, default)).Value;
			Assert.Equal(ErrorsStateEnum.Updated, flashed.ErrorsState);
			Assert.Equal(version, flashed.VersionNew.ToString());
		}
	}
}
