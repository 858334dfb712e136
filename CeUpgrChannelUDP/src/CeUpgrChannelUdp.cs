/*
 * Exchanges raw datagrams over IPv6 UDP with one device whose address is derived from its
 * IECAddress setting. ConnectAsync computes that address and binds a socket; SendAsync writes to
 * it, and the first ReceiveAsync starts a self-rearming receive loop in DataReceived. The loop and
 * ReceiveAsync share _resultBuffer and _resetEvent: the loop stores a nonempty datagram from the
 * device and signals, while ReceiveAsync blocks until signalled. A socket error in the loop closes
 * the socket, so a new ConnectAsync is then needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CeUpgraderCommon;
using CSharpFunctionalExtensions;

namespace CeUpgrChannelUDP
{
	public class CeUpgrChannelUdp : IConnectionLib
	{
		private UdpClient _udpClient;
		/// <summary>
		/// Set by the receive loop when a reply is stored; cleared by SendAsync and after
		/// ReceiveAsync takes the reply.
		/// </summary>
		private readonly ManualResetEventSlim _resetEvent = new ManualResetEventSlim(false);
		private CancellationTokenSource _receiveCTS = new CancellationTokenSource();


		private readonly static IDictionary<string, object> _requiredSettings = new Dictionary<string, object>()
		{
			{ "IECAddress", string.Empty }
		};

		/// <summary>
		/// Both defaults are replaced by Settings.Port whenever ConnectAsync opens a socket.
		/// </summary>
		private int _remotePort = 61617;
		private int _listenPort = 61617;
		private string _deviceToWorkWith = "";
		private string device_IPv6 = string.Empty;

		/// <summary>
		/// True while a BeginReceive loop runs on the current socket; DisconnectAsync clears it so
		/// the next ReceiveAsync starts a loop on a new socket.
		/// </summary>
		private bool _isListen;

		private Memory<byte> _resultBuffer = Memory<byte>.Empty;

		public override string Name => "UDPv6";

		private UDPSettings _settings = new UDPSettings();
		public override ConnectionLibSettings Settings { get => _settings; set => _settings = (UDPSettings)value; }

		public CeUpgrChannelUdp(ILogger logger) : base(logger)
		{
		}

		public override bool IsConnected => _udpClient != null;

		public override IDictionary<string, object> RequiredSettings() => _requiredSettings;

		public override async Task<Result<bool, Error>> ConnectAsync(DeviceInfo deviceInfo, CancellationToken token)
		{
			try
			{
				var devAddr = deviceInfo.Settings["IECAddress"].ToString();
				// Recomputed only when the device changes; if GetIPv6FromMac throws,
				// _deviceToWorkWith keeps its old value.
				if (devAddr != _deviceToWorkWith)
				{
					device_IPv6 = GetIPv6FromMac(devAddr);
					_deviceToWorkWith = devAddr;
					_logger.Debug($"Current IPv6: {device_IPv6}");
				}
				if (IsConnected == false)
				{
					_listenPort = _remotePort = _settings.Port;
					// An existing socket is reused, so a changed Port takes effect only after
					// DisconnectAsync.
					_udpClient = new UdpClient(_listenPort, AddressFamily.InterNetworkV6);
				}
				return IsConnected;
			}
			catch (Exception e)
			{
				return Error.ConnectionError("Ошибка подключения: " + e.Message, e);
			}
		}

		public override async Task<Result<int, Error>> SendAsync(Memory<byte> buffer, CancellationToken token)
		{
			try
			{
				var bytes = buffer.ToArray();
				// Cleared before the request goes out, so its reply is kept even if it arrives
				// before ReceiveAsync starts waiting.
				_resetEvent.Reset();
				var actualSent = await _udpClient.SendAsync(bytes, buffer.Length, device_IPv6, _remotePort);

				_logger.RawMessages(">>" + BitConverter.ToString(bytes));
				return actualSent;
			}
			catch (Exception e)
			{
				_logger.Error("Ошибка отправки: " + e.Message, e);
				return Error.ConnectionError(e);
			}
		}

		

		public override async Task<Result<Memory<byte>, Error>> ReceiveAsync(CancellationToken token)
		{
			try
			{
				// A new linked source per call; the receive loop passes its token to
				// DisconnectAsync.
				_receiveCTS = CancellationTokenSource.CreateLinkedTokenSource(new[] { token });
				if (_isListen == false)
				{
					_udpClient.BeginReceive(new AsyncCallback(DataReceived), _udpClient);
					_isListen = true;
				}
				// Blocks the calling thread, not just the task, until signalled or cancelled,
				// which throws OperationCanceledException.
				_resetEvent.Wait(_receiveCTS.Token);
				// Reset once the reply is taken, so the next one is kept for the next call.
				var result = _resultBuffer;
				_resetEvent.Reset();
				return result;
			}
			catch (OperationCanceledException e)
			{
				_logger.Info("Операция отменена");
				return Error.ConnectionError(e);
			}
			catch (Exception e)
			{
				_logger.Error("Неожиданная ошибка: " + e.Message);
				_logger.Trace(e.GetExceptionDescription());
				return Error.ConnectionError(e);
			}
		}

		private void DataReceived(IAsyncResult ar)
		{
			try
			{
				var remoteEp = new IPEndPoint(IPAddress.Any, 0);
				var client = ar.AsyncState as UdpClient;
				if (client == null)
				{
					return;
				}
				var byteBuffer = client.EndReceive(ar, ref remoteEp);
				_logger.Debug($"This {device_IPv6}");
				_logger.Debug($"From {remoteEp}");
				_logger.RawMessages("<<" + BitConverter.ToString(byteBuffer));
				// Empty responses are ignored; keep waiting for the original response
				if (remoteEp.Address.ToString().ToLowerInvariant() == device_IPv6 && byteBuffer.Length != 0)
				{
					_resultBuffer = byteBuffer.AsMemory();
					_resetEvent.Set();

				}

				// Re-armed after every datagram, including empty ones or ones from other senders.
				client.BeginReceive(new AsyncCallback(DataReceived), ar.AsyncState);
			}
			catch (SocketException e)
			{
				_logger.Debug($"Socket Error: {e.SocketErrorCode}");
				// Only this loop's own socket; after a reconnect the old socket's last receive ends here too.
				if (ar.AsyncState == _udpClient)
					DisconnectAsync(_receiveCTS.Token).Wait(); // no error re-throwing here. Synchronous waiting. That's the best we can do here.
			}
			catch (Exception e)
			{
				_logger.Debug("Unexpect error: " + e.Message);
				if (ar.AsyncState == _udpClient)
					DisconnectAsync(_receiveCTS.Token).Wait(); // no error re-throwing here. Synchronous waiting. That's the best we can do here.
			}
		}

		public override async Task<Result<bool, Error>> DisconnectAsync(CancellationToken token)
		{ 
			try
			{
				if (IsConnected == false)
				{
					return true;
				}
				_udpClient.Close();
				_udpClient = null;
				return !IsConnected;
			}
			catch (Exception e)
			{
				return Error.ConnectionError("Ошибка закрытия: " + e.Message, e);
			}
			finally
			{
				// Cleared even if Close throws, so a later ReceiveAsync restarts the loop.
				_isListen = false;
			}

		}

		private string GetIPv6FromMac(string mac)
		{
			// The decimal setting becomes uppercase hex, e.g. 19088743 gives 1234567; fewer than
			// seven hex digits make Substring throw, reported by ConnectAsync as a connection
			// error.
			var hexString = Convert.ToInt64(mac).ToString("X");
			const string ipbase = @"fd00::";

			var IPv6 = new StringBuilder();

			IPv6.Append(ipbase);
			var firstPart = hexString.Substring(0, 3);
			IPv6.Append(firstPart.TrimStart('0'));
			IPv6.Append(":");
			// Hex digits four to seven, leading zeros stripped, give the compact text
			// IPAddress.ToString prints, for comparison in DataReceived: 1234567 gives
			// fd00::123:4567, 1230045 gives fd00::123:45, 1230000 gives fd00::123:0.
			var sectPart = hexString.Substring(3, 4).TrimStart('0').PadLeft(1, '0');
			IPv6.Append(sectPart);
			return IPv6.ToString().ToLowerInvariant();
		}

	}
}
