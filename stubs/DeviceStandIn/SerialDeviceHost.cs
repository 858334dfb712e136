// Stand-in transport for a metering device at the far end of a serial line (the RS232 channel, 005;
// with a CE901Module in front, the CE901 channel, 004): opens one end of a pseudo-terminal pair
// (e.g. socat's `pty,raw,echo=0,link=...`) as a plain file, cuts the raw byte stream into requests
// with the device's FrameLength and writes each reply in one write, raw.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceStandIn
{
	public sealed class SerialDeviceHost : IDisposable
	{
		private readonly FileStream _line;
		private readonly CancellationTokenSource _stop = new CancellationTokenSource();

		public StandInDevice Device { get; }
		/// <summary>Where requests and replies are written in hex (null: nowhere).</summary>
		public TextWriter Log { get; set; }

		public SerialDeviceHost(StandInDevice device, string path)
		{
			Device = device;
			_line = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0);
		}

		public void Start() => _ = Task.Run(ServeAsync);

		public void Dispose()
		{
			_stop.Cancel();
			_line.Dispose();
		}

		private async Task ServeAsync()
		{
			try
			{
				await TcpDeviceServer.Serve(Device, _line, TimeSpan.Zero, Log, _stop.Token);
			}
			catch (Exception e) when (!_stop.IsCancellationRequested)
			{
				Log?.WriteLine($"line ended: {e.Message}");
			}
			catch (Exception)
			{
			}
		}
	}
}
