using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CeUpgrader;
using CeUpgrader.Models;
using CeUpgraderCommon;
using DeviceStandIn;
using Xunit;
using static Flashing.Tests.FlashHelpers;

namespace Flashing.Tests
{
	/// <summary>
	/// Device plug-in faults (008, 010, 011), each flashed through Flasher over TcpIpDirect to a
	/// stand-in with its own port and container file, so these run beside FlashingTests; and the
	/// core's Device steps on a device plug-in loaded by the program, talking to a stand-in.
	/// </summary>
	public class DeviceFindsTests
	{
		/// <summary>M2 image as FlashHelpers.M2Image, with the data in two regions.</summary>
		private static byte[] M2TwoRegions(uint address1, byte[] data1, uint address2, byte[] data2)
		{
			var crc = BitConverter.GetBytes(StandInDevice.Crc32(data1.Concat(data2).ToArray()));
			return new byte[] { 0, 0 }.Concat(crc).Concat(BitConverter.GetBytes(data1.Length + data2.Length))
				.Concat(new byte[] { 5, 2, 0, 2, 1 }).Concat(crc)
				.Concat(BitConverter.GetBytes(address1)).Concat(BitConverter.GetBytes(data1.Length)).Concat(data1)
				.Concat(BitConverter.GetBytes(address2)).Concat(BitConverter.GetBytes(data2.Length)).Concat(data2)
				.Concat(new byte[4]).ToArray();
		}

		private static async Task<DeviceState> FlashM2(M2Device device, byte[] image, string container)
		{
			using var server = Serve(device);
			return await FlashThrough("TcpIpDirect", new Dictionary<string, object> { ["Port"] = server.Port }, "CE838 M2",
				image, 64, "5.2.0.2", new Dictionary<string, object> { ["isUART"] = false }, container: container);
		}

		/// <summary>Keeps the address and data of each FuData block it is sent.</summary>
		private class M2AddressRecorder : M2Device
		{
			public readonly List<(uint Address, byte[] Data)> Sent = new List<(uint, byte[])>();

			protected override byte[] Reply(byte[] request)
			{
				var f = Unslip(request);
				if (f.Length > 17 && f[6] == 0x0A)
					Sent.Add((BitConverter.ToUInt32(f, 11), f[15..^2]));
				return base.Reply(request);
			}
		}

		[Fact]
		public async Task M2RegionOfWholeBlocksIsFollowedByTheNextRegion()
		{
			var data1 = Bytes(128);
			var data2 = Bytes(64);
			var device = new M2Device { Version = "5.1.0.2" };
			var flashed = await FlashM2(device, M2TwoRegions(0x08004000, data1, 0x08010000, data2), "m2-whole-region.json");
			Assert.Equal(ErrorsStateEnum.Updated, flashed.ErrorsState);
			Assert.Equal(data1.Concat(data2), device.Image);
		}

		[Fact]
		public async Task M2BlockIsSentWithTheAddressOfItsData()
		{
			var data1 = Bytes(150);
			var data2 = Bytes(64);
			var memory = new Dictionary<uint, byte>();
			for (uint i = 0; i < data1.Length; i++)
				memory[0x08004000 + i] = data1[i];
			for (uint i = 0; i < data2.Length; i++)
				memory[0x08010000 + i] = data2[i];
			var device = new M2AddressRecorder { Version = "5.1.0.2" };
			var flashed = await FlashM2(device, M2TwoRegions(0x08004000, data1, 0x08010000, data2), "m2-addresses.json");
			Assert.Equal(ErrorsStateEnum.Updated, flashed.ErrorsState);
			foreach (var (address, data) in device.Sent)
				Assert.Equal(data, data.Select((_, i) => memory.GetValueOrDefault(address + (uint)i)));
		}

		[Fact]
		public async Task VersionAfterApplyNotTheContainersIsAFailure()
		{
			// The stand-in still reports 1.0.0.0, the container holds 5.2.0.2.
			var standIn = new M2Device();
			var plugin = Plugin("CE838 M2", standIn, M2Image(Bytes(128)), 64);
			var state = new DeviceState { Name = "m2", Settings = new Dictionary<string, object> { ["isUART"] = false } };
			var device = new Device(state, new StandInChannel(standIn), plugin, FlashHelpers.Program.Value.LoggerFactory.CreateLogger(""));

			var result = await device.AskVersionAfterApply(new DeviceVersion("5", "2", "0", "2"), default);
			Assert.True(result.IsFailure);
			Assert.Equal(ErrorsStateEnum.NotApply, state.ErrorsState);
		}
	}
}
