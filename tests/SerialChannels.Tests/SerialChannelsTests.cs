using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using CeUpgrader;
using DeviceStandIn;
using Xunit;
using static Flashing.Tests.FlashHelpers;

namespace SerialChannels.Tests
{
	/// <summary>
	/// The serial channels, loaded from Comm/ by the program, each carry a whole session to
	/// Updated: a coordinator stand-in on one end of a socat pseudo-terminal pair, the channel's
	/// PortName the other end; for CE901 the Bluetooth module's stand-in sits in front of it.
	/// One class: the tests share the current directory and the Sessions database.
	/// </summary>
	public class SerialChannelsTests
	{
		private const string Address = "123456789";

		[Fact]
		public async Task Rs232CarriesAFlash()
		{
			await FlashCoordinator("RS232", new CoordinatorDevice(), null, new Dictionary<string, object>());
		}

		[Fact]
		public async Task Ce901PairsThenCarriesAFlash()
		{
			var device = new CoordinatorDevice { Address = ulong.Parse(Address) };
			var module = new CE901Module(device);
			await FlashCoordinator("CE901", device, module, new Dictionary<string, object> { ["IECAddress"] = Address, ["blePass"] = "4321" });
			Assert.Equal((Address, "4321"), (module.Idpas, module.Conps));
		}

		[Fact]
		public async Task Ce901AlreadyPairedCarriesAFlash()
		{
			var device = new CoordinatorDevice { Address = ulong.Parse(Address) };
			var module = new CE901Module(device) { Idpas = Address };
			await FlashCoordinator("CE901", device, module, new Dictionary<string, object> { ["IECAddress"] = Address, ["blePass"] = "4321" });
			// nothing written to the module
			Assert.Equal("", module.Conps);
		}

		/// <summary>socat joins two pseudo-terminals: the device (behind the module, if any) answers on one, the channel opens the other.</summary>
		private static async Task FlashCoordinator(string channel, CoordinatorDevice device, CE901Module module,
			Dictionary<string, object> deviceSettings)
		{
			var folder = Directory.CreateTempSubdirectory("pty").FullName;
			string near = Path.Combine(folder, "near"), far = Path.Combine(folder, "far");
			using var socat = Process.Start("socat", new[] { $"pty,raw,echo=0,link={near}", $"pty,raw,echo=0,link={far}" });
			try
			{
				for (int i = 0; i < 50 && !(File.Exists(near) && File.Exists(far)); i++)
					await Task.Delay(100);
				using var host = new SerialDeviceHost((StandInDevice)module ?? device, far);
				host.Start();
				var firmware = Bytes(100);
				device.VersionAfterUpdate = "2.3.4.5";
				var flashed = await FlashThrough(channel, new Dictionary<string, object> { ["PortName"] = near },
					"CE838 Coordinator", firmware, 32, "2.3.4.5", deviceSettings);
				Assert.Equal(ErrorsStateEnum.Updated, flashed.ErrorsState);
				// in one go: a reply lost after the apply's unanswered request would take a second try
				Assert.Equal(1, flashed.TriesToUpdate);
				Assert.Equal(firmware, device.Image);
			}
			finally
			{
				socat.Kill();
				socat.WaitForExit();
				Directory.Delete(folder, true);
			}
		}
	}
}
