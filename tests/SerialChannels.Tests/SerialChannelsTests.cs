using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CeUpgrader;
using CeUpgraderCommon;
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

		/// <summary>Pairing writes the address, but the meter behind the module has another, so RSSI stays "0": no link, the connect fails.</summary>
		[Fact]
		public async Task Ce901ConnectFailsWhileRssiStaysZero()
		{
			var module = new CE901Module(new CoordinatorDevice { Address = 1 });
			await OverPty(module, async port =>
			{
				var channel = Ce901Channel(port);
				Assert.True((await channel.ConnectAsync(Ce901Device(), default)).IsFailure);
				Assert.Equal(Address, module.Idpas);
				await channel.DisconnectAsync(default);
			});
		}

		/// <summary>A request answered "No partner" (pairing lost): the channel pairs again and sends the request once more.</summary>
		[Fact]
		public async Task Ce901RepairsThenResendsTheRequest()
		{
			var module = new CE901Module(new CoordinatorDevice { Address = ulong.Parse(Address) }) { Idpas = Address };
			await OverPty(module, async port =>
			{
				var channel = Ce901Channel(port);
				Assert.True((await channel.ConnectAsync(Ce901Device(), default)).IsSuccess);
				module.Idpas = "000000000";
				using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
				// version request 41 80, CRC-16 0x050B low byte first
				Assert.True((await channel.SendAsync(new byte[] { 0xC0, 0x41, 0x80, 0x0B, 0x05, 0xC0 }, cts.Token)).IsSuccess);
				var reply = await channel.ReceiveAsync(cts.Token);
				Assert.True(reply.IsSuccess, reply.IsFailure ? reply.Error.Message : null);
				Assert.Equal(new byte[] { 0xC0, 0x41, 0x00 }, reply.Value[..3].ToArray());
				Assert.Equal(Address, module.Idpas);
				await channel.DisconnectAsync(default);
			});
		}

		/// <summary>The port closed under a pending receive: the receive ends.</summary>
		[Fact]
		public async Task Ce901ReceiveEndsWhenThePortCloses()
		{
			var module = new CE901Module(new CoordinatorDevice { Address = ulong.Parse(Address) }) { Idpas = Address };
			await OverPty(module, async port =>
			{
				var channel = Ce901Channel(port);
				Assert.True((await channel.ConnectAsync(Ce901Device(), default)).IsSuccess);
				var receive = channel.ReceiveAsync(default);
				await Task.Delay(100);
				await channel.DisconnectAsync(default);
				Assert.Same(receive, await Task.WhenAny(receive, Task.Delay(5000)));
			});
		}

		/// <summary>The CE901 channel as the program loads it, on the given port; the pauses before a re-pair and between RSSI polls cut to nothing.</summary>
		private static IConnectionLib Ce901Channel(string port)
		{
			var main = Flashing.Tests.FlashHelpers.Program.Value;
			var channel = main.DynamicLibStorage.ConnectionFactory.CreateConnection("CE901", main.LoggerFactory.CreateLogger("CE901")).Value;
			channel.Settings.GetType().GetProperty("PortName").SetValue(channel.Settings, port);
			Field(channel, "_timeToSleepBeforeReconnect").SetValue(channel, TimeSpan.Zero);
			var pairing = Field(channel, "_connectToCE901").GetValue(channel);
			Field(pairing, "_rssiPause").SetValue(pairing, TimeSpan.Zero);
			return channel;
		}

		private static FieldInfo Field(object target, string name) => target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);

		private static DeviceInfo Ce901Device() => new DeviceInfo
		{
			Name = "CE838 Coordinator", Settings = new Dictionary<string, object> { ["IECAddress"] = Address, ["blePass"] = "4321" }
		};

		/// <summary>A session flashed over the channel to the coordinator stand-in (behind the module, if any).</summary>
		private static Task FlashCoordinator(string channel, CoordinatorDevice device, CE901Module module,
			Dictionary<string, object> deviceSettings)
		{
			return OverPty((StandInDevice)module ?? device, async near =>
			{
				var firmware = Bytes(100);
				device.VersionAfterUpdate = "2.3.4.5";
				var flashed = await FlashThrough(channel, new Dictionary<string, object> { ["PortName"] = near },
					"CE838 Coordinator", firmware, 32, "2.3.4.5", deviceSettings);
				Assert.Equal(ErrorsStateEnum.Updated, flashed.ErrorsState);
				// in one go: a reply lost after the apply's unanswered request would take a second try
				Assert.Equal(1, flashed.TriesToUpdate);
				Assert.Equal(firmware, device.Image);
			});
		}

		/// <summary>socat joins two pseudo-terminals: the stand-in answers on one, `run` is given the other for the channel.</summary>
		private static async Task OverPty(StandInDevice device, Func<string, Task> run)
		{
			var folder = Directory.CreateTempSubdirectory("pty").FullName;
			string near = Path.Combine(folder, "near"), far = Path.Combine(folder, "far");
			using var socat = Process.Start("socat", new[] { $"pty,raw,echo=0,link={near}", $"pty,raw,echo=0,link={far}" });
			try
			{
				for (int i = 0; i < 50 && !(File.Exists(near) && File.Exists(far)); i++)
					await Task.Delay(100);
				using var host = new SerialDeviceHost(device, far);
				host.Start();
				await run(near);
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
