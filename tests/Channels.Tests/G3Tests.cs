using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CeUpgrader;
using DeviceStandIn;
using Xunit;
using static Flashing.Tests.FlashHelpers;

namespace Channels.Tests
{
	/// <summary>
	/// The "G3 CE838" channel (003) carries a whole session to Updated in each WorkWith mode a
	/// device plug-in uses with it, through a G3 coordinator stand-in on 127.0.0.1. One class: the
	/// tests share the program core, its current directory and database (and all their channels
	/// share one hash, 127.0.0.1).
	/// </summary>
	public class G3Tests
	{
		private static async Task FlashBehindG3(StandInDevice device, string workWith, string libName, byte[] firmware,
			int blockSize, string version, Dictionary<string, object> deviceSettings)
		{
			using var coordinator = new TcpDeviceServer(new G3Coordinator(device), 0);
			coordinator.Start();
			var flashed = await FlashThrough("G3 CE838",
				new Dictionary<string, object> { ["IP"] = "127.0.0.1", ["Port"] = coordinator.Port, ["WorkWith"] = workWith },
				libName, firmware, blockSize, version, deviceSettings);
			Assert.Equal(ErrorsStateEnum.Updated, flashed.ErrorsState);
			Assert.Equal(version, flashed.VersionNew.ToString());
		}

		[Fact]
		public async Task CoordinatorModeFlashesTheCoordinator()
		{
			var firmware = Bytes(300);
			var device = new CoordinatorDevice { Version = "1.0.0.0", VersionAfterUpdate = "2.3.4.5" };
			await FlashBehindG3(device, "Coordinator", "CE838 Coordinator", firmware, 128, "2.3.4.5", new Dictionary<string, object>());
			Assert.Equal(firmware, device.Image);
		}

		[Fact]
		public async Task M1ModeFlashesAnM1Module()
		{
			// one 256-byte record and the vectors: the plug-in pauses 4 s a block
			var vectors = Bytes(112);
			var hex = new StringBuilder(HexLine(0x4000, Bytes(16)));
			for (int i = 0; i < vectors.Length; i += 16)
				hex.Append(HexLine(0xFF90 + i, vectors[i..(i + 16)]));
			hex.Append(":00000001FF\r\n");
			var device = new M1Device { Version = "1.2.3.0", VersionAfterUpdate = "1.3.0.0", Address = 123456789 };
			await FlashBehindG3(device, "M1", "CE838 M1", Encoding.ASCII.GetBytes(hex.ToString()), 256, "1.3.0.0",
				new Dictionary<string, object> { ["IECAddress"] = "123456789" });
			Assert.Equal(vectors, device.Image.Take(112));
		}

		[Fact]
		public async Task NcpModeFlashesAnM2Module()
		{
			var data = Bytes(128);
			var device = new M2Device { Version = "5.1.0.2", Address = 123456789 };
			await FlashBehindG3(device, "NCP", "CE838 M2", M2Image(data), 64, "5.2.0.2",
				new Dictionary<string, object> { ["IECAddress"] = "123456789", ["isUART"] = false });
			Assert.Equal(data, device.Image);
		}
	}
}
