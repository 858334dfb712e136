// Stand-in transport for a metering device reached over TCP (the TcpIpDirect channel, 006): listens
// on 127.0.0.1, cuts the byte stream into requests with the device's FrameLength and writes each
// reply in one write after ReplyDelay. Other transports wrap the same StandInDevice: call
// FrameLength on a byte stream (serial), or Handle directly where requests arrive whole
// (datagrams, coordinator payloads).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceStandIn
{
	public sealed class TcpDeviceServer : IDisposable
	{
		private readonly TcpListener _listener;
		private readonly CancellationTokenSource _stop = new CancellationTokenSource();

		public StandInDevice Device { get; }
		/// <summary>The port listened on (a free one when started with port 0).</summary>
		public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
		public TimeSpan ReplyDelay { get; set; } = TimeSpan.FromMilliseconds(100);
		/// <summary>Where requests and replies are written in hex (null: nowhere).</summary>
		public TextWriter Log { get; set; }

		public TcpDeviceServer(StandInDevice device, int port)
		{
			Device = device;
			_listener = new TcpListener(IPAddress.Loopback, port);
		}

		public void Start()
		{
			_listener.Start();
			_ = AcceptAsync();
		}

		public void Stop()
		{
			_stop.Cancel();
			_listener.Stop();
		}

		public void Dispose() => Stop();

		private async Task AcceptAsync()
		{
			try
			{
				while (true)
					_ = ServeAsync(await _listener.AcceptTcpClientAsync(_stop.Token));
			}
			catch (Exception) when (_stop.IsCancellationRequested)
			{
			}
		}

		private async Task ServeAsync(TcpClient client)
		{
			using (client)
			{
				client.NoDelay = true;
				try
				{
					await Serve(Device, client.GetStream(), ReplyDelay, Log, _stop.Token);
				}
				catch (Exception e) when (!_stop.IsCancellationRequested)
				{
					Log?.WriteLine($"connection ended: {e.Message}");
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Cuts a byte stream into requests with the device's FrameLength and writes each reply in
		/// one write after replyDelay.
		/// </summary>
		internal static async Task Serve(StandInDevice device, Stream stream, TimeSpan replyDelay, TextWriter log, CancellationToken token)
		{
			var buffer = new List<byte>();
			var chunk = new byte[4096];
			int n;
			while ((n = await stream.ReadAsync(chunk, token)) > 0)
			{
				buffer.AddRange(chunk[..n]);
				int length;
				while (buffer.Count > 0 && (length = device.FrameLength(CollectionsMarshal.AsSpan(buffer))) > 0)
				{
					var request = buffer.GetRange(0, length).ToArray();
					buffer.RemoveRange(0, length);
					var reply = device.Handle(request);
					log?.WriteLine($"<< {Convert.ToHexString(request)}");
					if (reply == null)
						continue;
					await Task.Delay(replyDelay, token);
					await stream.WriteAsync(reply, token);
					await stream.FlushAsync(token);
					log?.WriteLine($">> {Convert.ToHexString(reply)}");
				}
			}
		}
	}
}
