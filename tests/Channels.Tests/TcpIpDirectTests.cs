using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CeUpgraderCommon;
using CSharpFunctionalExtensions;
using DeviceStandIn;
using Xunit;
using Flashing.Tests;

namespace Channels.Tests
{
	/// <summary>
	/// The "TcpIpDirect" channel (006) as the program loads it, talking to a coordinator stand-in
	/// on 127.0.0.1; also the pieces the other channel cases here share.
	/// </summary>
	public class TcpIpDirectTests
	{
		/// <summary>The coordinator stand-in's version request: 41 80, CRC-16 0x050B low byte first, in SLIP.</summary>
		internal static readonly byte[] VersionRequest = { 0xC0, 0x41, 0x80, 0x0B, 0x05, 0xC0 };

		/// <summary>A channel plug-in made by the program's loader, with its default settings but these.</summary>
		internal static IConnectionLib Channel(string libName, Dictionary<string, object> settings)
		{
			var main = FlashHelpers.Program.Value;
			var channel = main.DynamicLibStorage.ConnectionFactory.CreateConnection(libName, null).Value;
			channel.Settings = main.ConnectionLibProvider.CreateDefaultConnectionSettings(libName).Value.LibSettings;
			foreach (var (name, value) in settings)
				channel.Settings.GetType().GetProperty(name).SetValue(channel.Settings, value);
			return channel;
		}

		/// <summary>Sends the request, lets the reply come in first, then receives it (two seconds at most).</summary>
		internal static async Task<Result<Memory<byte>, Error>> ExchangeWithEarlyReply(IConnectionLib channel, byte[] request, TimeSpan replyDelay)
		{
			Assert.True((await channel.SendAsync(request, default)).IsSuccess);
			await Task.Delay(replyDelay);
			using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
			return await Task.Run(() => channel.ReceiveAsync(timeout.Token));
		}

		/// <summary>Two version requests, each reply let in (100 ms) before the receive: both come back.</summary>
		internal static async Task EarlyVersionRepliesAreKept(IConnectionLib channel)
		{
			for (int i = 0; i < 2; i++)
			{
				var reply = await ExchangeWithEarlyReply(channel, VersionRequest, TimeSpan.FromMilliseconds(100));
				Assert.True(reply.IsSuccess, reply.IsFailure ? reply.Error.Message : null);
				Assert.Equal(0x41, reply.Value.Span[1]);
			}
		}

		[Fact]
		public async Task RepliesComingBeforeTheReceiveAreKept()
		{
			using var server = new TcpDeviceServer(new CoordinatorDevice(), 0) { ReplyDelay = TimeSpan.Zero };
			server.Start();
			var channel = Channel("TcpIpDirect", new Dictionary<string, object> { ["Port"] = server.Port });
			Assert.True((await channel.ConnectAsync(new DeviceInfo { Name = "tcp" }, default)).Value);
			await EarlyVersionRepliesAreKept(channel);
			await channel.DisconnectAsync(default);
		}

		[Fact]
		public async Task ThePeerClosingTheConnectionDisconnects()
		{
			using var server = FlashHelpers.Serve(new CoordinatorDevice());
			var channel = Channel("TcpIpDirect", new Dictionary<string, object> { ["Port"] = server.Port });
			Assert.True((await channel.ConnectAsync(new DeviceInfo { Name = "tcp" }, default)).Value);
			server.Stop();
			for (int i = 0; i < 20 && channel.IsConnected; i++)
				await Task.Delay(100);
			Assert.False(channel.IsConnected);
		}
	}
}
