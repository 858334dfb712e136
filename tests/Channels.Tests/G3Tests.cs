using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CeUpgrader;
using CeUpgraderCommon;
using DeviceStandIn;
using Xunit;
using static Channels.Tests.TcpIpDirectTests;
using static Flashing.Tests.FlashHelpers;

namespace Channels.Tests
{
	/// <summary>
	/// The "G3 CE838" channel (003) carries a whole session to Updated in each WorkWith mode a
	/// device plug-in uses with it, through a G3 coordinator stand-in on 127.0.0.1. One class: the
	/// tests share the program core, its current directory and database (and all their channels
	/// share one hash, 127.0.0.1). Then the channel alone, as the program loads it.
	/// </summary>
	public class G3Tests
	{
		/// <summary>
		/// Port 0 lets the server pick a free port, which is read back through coordinator.Port
		/// once it has started. The flash must end Updated with VersionNew equal to the expected
		/// version string.
		/// </summary>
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
			// The coordinator's stored image must equal the firmware byte for byte.
			Assert.Equal(firmware, device.Image);
		}

		[Fact]
		public async Task M1ModeFlashesAnM1Module()
		{
			// one 256-byte record and the vectors: the plug-in pauses 4 s a block
			var vectors = Bytes(112);
			var device = new M1Device { Version = "1.2.3.0", VersionAfterUpdate = "1.3.0.0", Address = 123456789 };
			await FlashBehindG3(device, "M1", "CE838 M1", M1Hex(Bytes(16), vectors), 256, "1.3.0.0",
				new Dictionary<string, object> { ["IECAddress"] = "123456789" });
			// Only the first 112 bytes of the image are compared, against the vectors.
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

		// The channel alone, in Coordinator mode, with the coordinator answering version requests.

		private static IConnectionLib G3Channel(int port)
			=> Channel("G3 CE838", new Dictionary<string, object> { ["Port"] = port });

		[Fact]
		public async Task RepliesComingBeforeTheReceiveAreKept()
		{
			// A zero reply delay lets the reply arrive during the 100 ms wait, before ReceiveAsync
			// is called.
			using var coordinator = new TcpDeviceServer(new G3Coordinator(new CoordinatorDevice()), 0) { ReplyDelay = TimeSpan.Zero };
			coordinator.Start();
			var channel = G3Channel(coordinator.Port);
			Assert.True((await channel.ConnectAsync(new DeviceInfo { Name = "g3" }, default)).Value);
			await EarlyVersionRepliesAreKept(channel);
		}

		[Fact]
		public async Task AResetConnectionFailsTheReceiveInsteadOfRepeatingTheLastReply()
		{
			// A plain listener, so the test holds the peer socket itself and can reset it.
			// G3Coordinator only builds the reply bytes through Handle.
			using var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var coordinator = new G3Coordinator(new CoordinatorDevice());
			var channel = G3Channel(((IPEndPoint)listener.LocalEndpoint).Port);
			// Connect is started before the accept, and is awaited only once the peer socket is in
			// hand.
			var connect = channel.ConnectAsync(new DeviceInfo { Name = "g3" }, default);
			using var peer = await listener.AcceptSocketAsync();
			Assert.True((await connect).Value);
			Assert.True((await channel.SendAsync(VersionRequest, default)).IsSuccess);
			var request = new byte[VersionRequest.Length];
			Assert.Equal(request.Length, await peer.ReceiveAsync(request));
			await peer.SendAsync(coordinator.Handle(request));
			using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
			// Runs on the thread pool and is bounded by the 2-second token, so a receive that
			// never returns fails the test instead of hanging it.
			Assert.True((await Task.Run(() => channel.ReceiveAsync(timeout.Token))).IsSuccess);

			using var nextTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
			var next = Task.Run(() => channel.ReceiveAsync(nextTimeout.Token));
			// Gives the second receive time to start waiting before the reset.
			await Task.Delay(100);
			// A linger timeout of zero makes Close send a reset instead of a normal close. The
			// pending receive must fail, not return the previous reply again.
			peer.LingerState = new LingerOption(true, 0);
			peer.Close();
			Assert.True((await next).IsFailure);
		}

		/// <summary>The coordinator closes the connection, or the channel disconnects, under a waiting receive.</summary>
		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public async Task AClosedConnectionEndsTheReceive(bool byCoordinator)
		{
			using var coordinator = Serve(new G3Coordinator(new CoordinatorDevice()));
			var channel = G3Channel(coordinator.Port);
			Assert.True((await channel.ConnectAsync(new DeviceInfo { Name = "g3" }, default)).Value);
			using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
			var receive = Task.Run(() => channel.ReceiveAsync(timeout.Token));
			// true closes the connection from the coordinator's side; false disconnects from the
			// channel's side.
			if (byCoordinator)
				coordinator.Stop();
			else
				Assert.True((await channel.DisconnectAsync(default)).Value);
			Assert.True((await receive).IsFailure);
			// The receive ended because of the close, not because the 5-second token ran out.
			Assert.False(timeout.IsCancellationRequested);
			Assert.False(channel.IsConnected);
		}
	}
}
