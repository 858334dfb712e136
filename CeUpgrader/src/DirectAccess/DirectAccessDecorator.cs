/*
 * Wraps a channel so that direct-access mode is opened on the device before traffic flows, and
 * reopened once it may have lapsed. Connect, send and receive each call OpenDA first, which runs
 * the provider's open sequence only when at least DATimeout has passed since _lastExchange. Each
 * exchange then refreshes that timestamp. The provider writes to the same inner channel, so its
 * handshake bypasses this wrapper. Sending the break sequence or disconnecting clears the
 * timestamp, which forces a reopen.
 */
using CeUpgrader.DirectAccess.IECDirectAccess;

using CeUpgraderCommon;

using CSharpFunctionalExtensions;

using System;
using System.Threading;
using System.Threading.Tasks;

namespace CeUpgrader.DirectAccess
{
	internal class DirectAccessDecorator : IConnectionLib
	{
		private readonly IConnectionLib _channel;
		private readonly DirectAccessProvider _IECProvider;
		/// <summary>
		/// MinValue makes the first OpenDA check pass, so the first connect always runs the open
		/// sequence.
		/// </summary>
		private DateTime _lastExchange = DateTime.MinValue;
		private readonly DirectAccessOptions _options = new DirectAccessOptions();
		public DirectAccessDecorator(IConnectionLib connection, TimeSpan timeout, ILogger logger) : base(logger)
		{
			_IECProvider = new DirectAccessProvider(connection, timeout, logger);
			_options.DATimeout = timeout;
			_channel = connection;
		}

		public override bool IsConnected => _channel.IsConnected;


		public override ConnectionLibSettings Settings { get => _channel.Settings; set => _channel.Settings = value; }

		public override string Name => _channel.Name;

		public override async Task<Result<bool, Error>> ConnectAsync(DeviceInfo deviceInfo, CancellationToken token)
		{
			var connectResult = await _channel.ConnectAsync(deviceInfo, token);
			if (connectResult.IsFailure)
			{
				return connectResult.Error;
			}

			return await OpenDA(token);
		}

		private async Task<Result<bool, Error>> OpenDA(CancellationToken token)
		{
			if (DateTime.UtcNow.Subtract(_lastExchange) >= _options.DATimeout)
			{
				var iecRes = await _IECProvider.OpenDirectChannel(_options, token);
				if (iecRes.IsSuccess)
				{
					_lastExchange = DateTime.UtcNow;
				}
				return iecRes;
			}

			// Still inside the window, so this is a success carrying false and callers go on
			// without reopening. For example, with DATimeout 30 s, a last exchange 10 s ago skips
			// the reopen; one 31 s ago reopens.
			return false;
		}

		public override async Task<Result<Memory<byte>, Error>> ReceiveAsync(CancellationToken token)
		{
			var openDARes = await OpenDA(token);
			if (openDARes.IsFailure)
			{
				return openDARes.Error;
			}
			_lastExchange = DateTime.UtcNow;
			return await _channel.ReceiveAsync(token);
		}

		public override async Task<Result<int, Error>> SendAsync(Memory<byte> buffer, CancellationToken token)
		{
			var openDARes = await OpenDA(token);
			if (openDARes.IsFailure)
			{
				return openDARes.Error;
			}
			_lastExchange = DateTime.UtcNow;
			// Outgoing data that contains the break sequence ends direct access, so the timestamp
			// is cleared and the next exchange reopens.
			if (CheckDACloseCMD(buffer.Span))
			{
				_lastExchange = DateTime.MinValue;
			}
			return await _channel.SendAsync(buffer, token);
		}

		private bool CheckDACloseCMD(ReadOnlySpan<byte> bytes)
		{
			return bytes.IndexOf(DirectAccessProvider.BreakSequence) >= 0;
		}



		public override async Task<Result<bool, Error>> DisconnectAsync(CancellationToken token)
		{
			//закроем прямой доступ
			await _IECProvider.CloseDirectAccess(token);
			_lastExchange=DateTime.MinValue;
			return await _channel.DisconnectAsync(token);
		}
	}
}
