// Stand-in transport for a metering device reached over UDP on IPv6 (the "UDPv6" channel, 007):
// bound to the device's own address (fd00:: + hex of its IEC address) and the channel's port, it
// takes each datagram as one request and sends the reply to the sender after ReplyDelay. Run
// it only inside a network namespace made for the purpose, never where fd00::/64 leads off the
// machine.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceStandIn
{
	public sealed class UdpDeviceServer : IDisposable
	{
		private readonly UdpClient _client;
		private readonly CancellationTokenSource _stop = new CancellationTokenSource();

		public StandInDevice Device { get; }
		public TimeSpan ReplyDelay { get; set; } = TimeSpan.FromMilliseconds(100);
		/// <summary>Where requests and replies are written in hex (null: nowhere).</summary>
		public TextWriter Log { get; set; }

		public UdpDeviceServer(StandInDevice device, IPAddress address, int port)
		{
			Device = device;
			_client = new UdpClient(new IPEndPoint(address, port));
		}

		public void Start() => _ = ServeAsync();

		public void Dispose()
		{
			_stop.Cancel();
			_client.Dispose();
		}

		private async Task ServeAsync()
		{
			try
			{
				while (true)
				{
					var request = await _client.ReceiveAsync(_stop.Token);
					Log?.WriteLine($"<< {Convert.ToHexString(request.Buffer)}");
					var reply = Device.Handle(request.Buffer);
					if (reply == null)
						continue;
					await Task.Delay(ReplyDelay, _stop.Token);
					await _client.SendAsync(reply, request.RemoteEndPoint, _stop.Token);
					Log?.WriteLine($">> {Convert.ToHexString(reply)}");
				}
			}
			catch (Exception e) when (!_stop.IsCancellationRequested)
			{
				Log?.WriteLine($"stopped: {e.Message}");
			}
			catch (Exception)
			{
			}
		}
	}
}
