// Stand-in for the G3 PLC coordinator (hardware) reached by the "G3 CE838" channel (003) over TCP:
// listens on 127.0.0.1 and takes SLIP frames. A frame whose first byte is 0x46 (M1) or 0x45 (NCP)
// is for a module behind the coordinator: type, 0x80, 8-byte big-endian address, payload, CRC-16
// (start 0xFFFF, low byte first). Its payload goes to the module (the StandInDevice) and the
// module's reply comes back as type, 0x80, 00, 00, the module's address (8 bytes, big-endian),
// the reply, CRC-16 (start 0xFFFF) of all that, high byte first, in SLIP. Any other frame is a
// command to the coordinator itself (the WorkWith Coordinator mode, flashed by 008): the device
// then is the coordinator and gets the frame as it came. Each reply goes out in one write after
// ReplyDelay, as the channel only takes what arrives after it starts waiting.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceStandIn
{
	public sealed class G3CoordinatorServer : IDisposable
	{
		private readonly TcpListener _listener;
		private readonly CancellationTokenSource _stop = new CancellationTokenSource();

		public StandInDevice Device { get; }
		/// <summary>The port listened on (a free one when started with port 0).</summary>
		public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
		public TimeSpan ReplyDelay { get; set; } = TimeSpan.FromMilliseconds(100);
		/// <summary>Where frames in and out are written in hex (null: nowhere).</summary>
		public TextWriter Log { get; set; }

		public G3CoordinatorServer(StandInDevice device, int port)
		{
			Device = device;
			_listener = new TcpListener(IPAddress.Loopback, port);
		}

		public void Start()
		{
			_listener.Start();
			_ = AcceptAsync();
		}

		public void Dispose()
		{
			_stop.Cancel();
			_listener.Stop();
		}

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
				var stream = client.GetStream();
				var buffer = new List<byte>();
				var chunk = new byte[4096];
				try
				{
					int n;
					while ((n = await stream.ReadAsync(chunk, _stop.Token)) > 0)
					{
						buffer.AddRange(chunk[..n]);
						byte[] frame;
						while ((frame = NextFrame(buffer)) != null)
						{
							Log?.WriteLine($"<< {Convert.ToHexString(frame)}");
							var reply = Reply(frame);
							if (reply == null)
								continue;
							await Task.Delay(ReplyDelay, _stop.Token);
							await stream.WriteAsync(reply, _stop.Token);
							Log?.WriteLine($">> {Convert.ToHexString(reply)}");
						}
					}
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

		/// <summary>Takes the first whole SLIP frame C0 ... C0 off the buffer (bytes before it go with it).</summary>
		private static byte[] NextFrame(List<byte> buffer)
		{
			int start = buffer.IndexOf(0xC0);
			// C0 C0: the first one closed nothing
			while (start >= 0 && start + 1 < buffer.Count && buffer[start + 1] == 0xC0)
				start++;
			int end = start < 0 ? -1 : buffer.IndexOf(0xC0, start + 1);
			if (end < 0)
				return null;
			var frame = buffer.GetRange(start, end - start + 1).ToArray();
			buffer.RemoveRange(0, end + 1);
			return frame;
		}

		private byte[] Reply(byte[] frame)
		{
			var data = Unslip(frame);
			if (data.Length < 12 || (data[0] != 0x45 && data[0] != 0x46)
				|| StandInDevice.Crc16(data.AsSpan(0, data.Length - 2), 0xFFFF) != (data[^2] | data[^1] << 8))
				return Device.Handle(frame);
			var reply = Device.Handle(data[10..^2]);
			if (reply == null)
				return null;
			var address = BitConverter.GetBytes(Device.Address).Reverse();
			var message = new byte[] { data[0], 0x80, 0, 0 }.Concat(address).Concat(reply).ToArray();
			var crc = StandInDevice.Crc16(message, 0xFFFF);
			return Slip(message.Append((byte)(crc >> 8)).Append((byte)crc));
		}

		private static byte[] Unslip(byte[] frame)
		{
			var data = new List<byte>();
			for (int i = 1; i < frame.Length - 1; i++)
				data.Add(frame[i] == 0xDB ? (frame[++i] == 0xDC ? (byte)0xC0 : (byte)0xDB) : frame[i]);
			return data.ToArray();
		}

		private static byte[] Slip(IEnumerable<byte> data)
		{
			var frame = new List<byte> { 0xC0 };
			foreach (var b in data)
				frame.AddRange(b == 0xC0 ? new byte[] { 0xDB, 0xDC } : b == 0xDB ? new byte[] { 0xDB, 0xDD } : new[] { b });
			frame.Add(0xC0);
			return frame.ToArray();
		}
	}
}
