using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CeUpgrader;
using CeUpgrader.Models;
using CeUpgraderCommon;
using DeviceStandIn;
using Newtonsoft.Json;
using CeUpgrader.Storage;
using Xunit;

namespace Flashing.Tests
{
	/// <summary>
	/// The program core, working in a fresh folder holding copies of the built plug-ins, and the
	/// pieces the flashing tests share: images of each device kind, a plug-in talking to a
	/// stand-in in-process, and a whole session flashed through the program's providers.
	/// </summary>
	public static class FlashHelpers
	{
		public static readonly Lazy<Main> Program = new Lazy<Main>(() =>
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

		public static readonly Random Random = new Random(4);

		public static byte[] Bytes(int count)
		{
			var bytes = new byte[count];
			Random.NextBytes(bytes);
			return bytes;
		}

		/// <summary>A started stand-in server on a free port of 127.0.0.1.</summary>
		public static TcpDeviceServer Serve(StandInDevice device)
		{
			var server = new TcpDeviceServer(device, 0);
			server.Start();
			return server;
		}

		/// <summary>The device as stored now.</summary>
		public static async Task<DeviceState> Stored(DeviceState state)
			=> (await Program.Value.DevicesProvider.GetDeviceAsync(state.Guid, default)).Value;

		/// <summary>Polls every 50 ms until `done` or the seconds pass.</summary>
		public static async Task Until(Func<Task<bool>> done, int seconds = 60)
		{
			for (var watch = Stopwatch.StartNew(); !await done() && watch.Elapsed < TimeSpan.FromSeconds(seconds);)
				await Task.Delay(50);
		}

		/// <summary>Header (CRC-32, size, Id 5 Ver 2 Var 0 Hard 2 Fmt 1, integrity), one region, trailer.</summary>
		public static byte[] M2Image(byte[] data)
		{
			var crc = BitConverter.GetBytes(StandInDevice.Crc32(data));
			return new byte[] { 0, 0 }.Concat(crc).Concat(BitConverter.GetBytes(data.Length))
				.Concat(new byte[] { 5, 2, 0, 2, 1 }).Concat(crc)
				.Concat(BitConverter.GetBytes(0x08004000)).Concat(BitConverter.GetBytes(data.Length)).Concat(data)
				.Concat(new byte[4]).ToArray();
		}

		/// <summary>54-byte header: format 1, 46-byte descriptor (V0 3, V1 2, V2 8, data length, data CRC), then data.</summary>
		public static byte[] McpImage(byte[] data)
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
		public static IDeviceLib Plugin(string name, StandInDevice device, byte[] firmware, int blockSize)
		{
			var factory = Program.Value.DynamicLibStorage.DeviceFactory;
			var plugin = (IDeviceLib)Activator.CreateInstance(factory.GetLibType(name).Value, new StandInChannel(device), null);
			plugin.Settings = (ProtocolSettings)Activator.CreateInstance(factory.GetLibSettingsType(name).Value);
			plugin.Settings.Timeout = TimeSpan.FromSeconds(1);
			Assert.True(plugin.LoadContainer(new FirmwareContainer { FirmwareBytesMemory = firmware, BlockSize = blockSize }).IsSuccess);
			return plugin;
		}

		public static string HexLine(int address, byte[] data)
		{
			var record = new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, 0 }.Concat(data).ToList();
			record.Add((byte)-record.Sum(b => b));
			return ":" + Convert.ToHexString(record.ToArray()) + "\r\n";
		}

		/// <summary>Intel HEX text with the data at 0x4000 and the vectors at 0xFF90, as M1 takes it.</summary>
		public static byte[] M1Hex(byte[] data, byte[] vectors)
		{
			var hex = new StringBuilder();
			for (int i = 0; i < data.Length; i += 16)
				hex.Append(HexLine(0x4000 + i, data[i..(i + 16)]));
			for (int i = 0; i < vectors.Length; i += 16)
				hex.Append(HexLine(0xFF90 + i, vectors[i..(i + 16)]));
			return Encoding.ASCII.GetBytes(hex.Append(":00000001FF\r\n").ToString());
		}

		/// <summary>
		/// Flashes a stand-in device over the TcpIpDirect channel; one block is dropped by the
		/// device, and the device must end Updated.
		/// </summary>
		public static async Task Flash(StandInDevice device, string libName, byte[] firmware, int blockSize, string version,
			Dictionary<string, object> deviceSettings)
		{
			device.DropBlocks.Add(1);
			using var server = Serve(device);
			var flashed = await FlashThrough("TcpIpDirect", new Dictionary<string, object> { ["Port"] = server.Port },
				libName, firmware, blockSize, version, deviceSettings, device.IecDirectAccess);
			Assert.Equal(ErrorsStateEnum.Updated, flashed.ErrorsState);
			Assert.Equal(version, flashed.VersionNew.ToString());
		}

		/// <summary>
		/// Container, channel, session and device made through the program's providers, then
		/// StartFlash until the session ends; gives the stored device. The container file is
		/// named after the library unless `container` names it.
		/// </summary>
		public static async Task<DeviceState> FlashThrough(string channelLib, Dictionary<string, object> channelSettings,
			string libName, byte[] firmware, int blockSize, string version, Dictionary<string, object> deviceSettings,
			bool iecDirectAccess = false, Action<Session> configure = null, string container = null)
		{
			var state = new DeviceState { Name = libName, Settings = deviceSettings, IsIECDirectAccess = iecDirectAccess };
			var session = await NewSession(channelLib, channelSettings, libName, firmware, blockSize, version,
				container ?? libName.Replace(' ', '_') + ".json", configure, state);
			return (await Run(session.Guid, state))[0];
		}

		/// <summary>
		/// Container file in Containers/, channel, session (ApplyWaitTime zero, Timeout 2 s, then
		/// configure) and the devices on that channel, stored through the program's providers; not started.
		/// </summary>
		public static async Task<Session> NewSession(string channelLib, Dictionary<string, object> channelSettings,
			string libName, byte[] firmware, int blockSize, string version, string container, Action<Session> configure,
			params DeviceState[] devices)
		{
			var main = Program.Value;
			await Database.Value;
			File.WriteAllText(Path.Combine("Containers", container), JsonConvert.SerializeObject(new
			{
				Name = libName, Version = version, Author = "tests", CreationDate = DateTime.Now, BlockSize = blockSize,
				Firmware = Convert.ToBase64String(firmware)
			}));
			var channel = main.ConnectionLibProvider.CreateDefaultConnectionSettings(channelLib).Value;
			main.ConnectionLibProvider.AddSettings(channel);
			Assert.True(main.ConnectionLibProvider.PutConnectionSettings(channel.Id, libName, channelSettings).IsSuccess);

			var session = main.SessionProvider.CreateSession(libName, container).Value;
			session.Settings.ApplyWaitTime = TimeSpan.Zero;
			session.ProtocolSettings.Timeout = TimeSpan.FromSeconds(2);
			configure?.Invoke(session);
			await main.SessionProvider.AddSessionAsync(session, default);
			foreach (var device in devices)
				device.ConnectionSettingId = channel.Id;
			Assert.True((await main.DevicesProvider.AddDevicesAsync(session.Guid, devices, default)).IsSuccess);
			return session;
		}

		/// <summary>The Sessions database, made once: two contexts making it at once (tests side by side) fail.</summary>
		private static readonly Lazy<Task> Database = new Lazy<Task>(() => Program.Value.SessionProvider.GetSessionModelsAsync(default));

		/// <summary>StartFlash, then waits (two minutes at most) until the session ends; gives the stored devices.</summary>
		public static async Task<DeviceState[]> Run(Guid session, params DeviceState[] devices)
		{
			var main = Program.Value;
			Assert.True((await main.Flasher.StartFlash(session, default)).IsSuccess);
			for (int i = 0; i < 600 && main.Flasher.IsActiveSession(session); i++)
				await Task.Delay(200);
			return await Task.WhenAll(devices.Select(async d => (await main.DevicesProvider.GetDeviceAsync(d.Guid, default)).Value));
		}
	}
}
