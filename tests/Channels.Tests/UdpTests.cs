using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using CeUpgrader;
using CeUpgraderCommon;
using Flashing.Tests;
using Xunit;

namespace Channels.Tests
{
	/// <summary>
	/// The "UDPv6" channel (007) carries a whole session to Updated between two network
	/// namespaces made here (needs root): the device stand-in in one at fd00::123:0 (IEC address
	/// 0x1230000, whose low group is zero), the program core flashing from the other, as a process
	/// of this assembly (or, in the same way, the channel alone). Nothing of it runs in the root
	/// namespace, whose fd00::/64 leads off the machine.
	/// </summary>
	public class UdpTests
	{
		private const string Address = "19070976", DeviceIp = "fd00::123:0", Port = "4101";

		/// <summary>
		/// Entry point of this assembly as a program: `udp-flash` flashes the stand-in over UDPv6,
		/// `udp-early-reply` exchanges whois requests whose replies come in before the receive.
		/// </summary>
		public static async Task<int> Main(string[] args)
		{
			if (args.Length > 0 && args[0] == "udp-early-reply")
				return await EarlyReplies();
			if (args.Length == 0 || args[0] != "udp-flash")
				return 2;
			var flashed = await FlashHelpers.FlashThrough("UDPv6", new Dictionary<string, object> { ["Port"] = Port }, "CE838 M2",
				FlashHelpers.M2Image(FlashHelpers.Bytes(128)), 64, "5.2.0.2",
				new Dictionary<string, object> { ["IECAddress"] = Address, ["isUART"] = false });
			Console.WriteLine($"device state: {flashed.ErrorsState}, version {flashed.VersionNew}");
			return flashed.ErrorsState == ErrorsStateEnum.Updated && flashed.VersionNew.ToString() == "5.2.0.2" ? 0 : 1;
		}

		/// <summary>Two whois exchanges (NCP frame 06, address 0, flags 0, command 01, CRC, in SLIP), each reply (100 ms) let in before the receive.</summary>
		private static async Task<int> EarlyReplies()
		{
			var channel = TcpIpDirectTests.Channel("UDPv6", new Dictionary<string, object> { ["Port"] = int.Parse(Port) });
			var connected = await channel.ConnectAsync(new DeviceInfo { Settings = { ["IECAddress"] = Address } }, default);
			Console.WriteLine($"connected: {connected.IsSuccess}");
			for (int i = 0; i < 2; i++)
			{
				var reply = await TcpIpDirectTests.ExchangeWithEarlyReply(channel,
					new byte[] { 0xC0, 0x06, 0, 0, 0, 0, 0, 0x01, 0x86, 0x65, 0xC0 }, TimeSpan.FromMilliseconds(300));
				Console.WriteLine($"reply {i}: {(reply.IsSuccess ? Convert.ToHexString(reply.Value.Span) : reply.Error.Message)}");
				if (reply.IsFailure || reply.Value.Span[1] != 0x06)
					return 1;
			}
			return 0;
		}

		private static Process Start(string command, bool wait = true)
		{
			var process = Process.Start(new ProcessStartInfo("sh", new[] { "-c", command })
			{
				RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppContext.BaseDirectory
			});
			if (wait)
			{
				var output = process.StandardOutput.ReadToEndAsync();
				var error = process.StandardError.ReadToEnd();
				process.WaitForExit();
				Assert.True(process.ExitCode == 0, $"{command}: {output.Result}{error}");
			}
			return process;
		}

		[Fact]
		public Task UdpCarriesAFlashBetweenNamespaces() => BetweenNamespaces("udp-flash");

		[Fact]
		public Task RepliesComingBeforeTheReceiveAreKept() => BetweenNamespaces("udp-early-reply");

		/// <summary>Runs this assembly as a program with that mode in one namespace, the m2 stand-in in the other.</summary>
		private static async Task BetweenNamespaces(string mode)
		{
			string chan = $"chtC{Environment.ProcessId}", dev = $"chtD{Environment.ProcessId}";
			Process device = null;
			try
			{
				Start($"ip netns add {chan} && ip netns add {dev}"
					+ $" && ip -n {chan} link add vC type veth peer name vD netns {dev}"
					+ $" && ip -n {chan} addr add fd00::1/64 dev vC nodad && ip -n {dev} addr add {DeviceIp}/64 dev vD nodad"
					+ $" && ip -n {chan} link set vC up && ip -n {dev} link set vD up"
					+ $" && ip -n {chan} link set lo up && ip -n {dev} link set lo up");
				device = Start($"exec ip netns exec {dev} dotnet DeviceStandIn.dll --kind m2 --version 5.1.0.2"
					+ $" --address {Address} --udp {DeviceIp} --port {Port}", wait: false);
				var deviceLog = device.StandardError.ReadToEndAsync();
				var line = await device.StandardOutput.ReadLineAsync();
				if (line == null || !line.Contains("listening"))
					Assert.Fail(line + await deviceLog);
				_ = device.StandardOutput.ReadToEndAsync();

				var flash = Start($"exec ip netns exec {chan} dotnet Channels.Tests.dll {mode}", wait: false);
				var output = flash.StandardOutput.ReadToEndAsync();
				var error = flash.StandardError.ReadToEndAsync();
				if (!flash.WaitForExit(TimeSpan.FromSeconds(120)))
					flash.Kill(true);
				await flash.WaitForExitAsync();
				Assert.True(flash.ExitCode == 0, $"{await output}{await error}");
			}
			finally
			{
				if (device != null && !device.HasExited)
				{
					device.Kill(true);
					device.WaitForExit();
				}
				Start($"ip netns del {chan}; ip netns del {dev}; true");
			}
		}
	}
}
