/*
 * Talks to a device over one TCP connection and reports failures as Error.ConnectionError results
 * instead of throwing them. ConnectAsync opens the socket to the configured host and port, starts
 * a callback-driven read loop and then waits a fixed three seconds. Each read completion in
 * DataReceived stores at most one packet in _resultBuffer and sets resetEvent. SendAsync clears
 * the event before writing so that the reply to its request is caught, and ReceiveAsync waits on
 * the event, takes the packet and clears the event again. The expected order is connect, then
 * alternating send and receive, then disconnect, which closes the stream and the client.
 */
using System.Net.Sockets;
using System;
using System.Threading;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using CeUpgraderCommon;

namespace CeUpgrChannelTcpIpDirect
{
    public class TcpIpDirect : IConnectionLib
    {
        /// <summary>
        /// Replaced by a new client on each connect made while disconnected, since a closed client
        /// cannot be used again.
        /// </summary>
        private TcpClient _client = new TcpClient(AddressFamily.InterNetwork);
        /// <summary>
        /// Shared by every read; DataReceived copies the bytes out of it before it issues the next
        /// read.
        /// </summary>
        private readonly byte[] _receiveBuffer = new byte[BUFFER_SIZE];
        private string _currentDeviceAddress;

        //Время ожидания готовности прибора к принятию соединений
        private static readonly TimeSpan _deviceReadyTime = TimeSpan.FromSeconds(3);
        private IAsyncResult _asyncResult;
        private TCPSettings _settings = new TCPSettings();

        //Таймаут ожиданмя ответа
        private readonly ManualResetEventSlim resetEvent = new ManualResetEventSlim(false);

        //Размер буфера для получения сообщений
        private const int BUFFER_SIZE = 2048;

        //Полученные сообщения
        private Memory<byte> _resultBuffer = Memory<byte>.Empty;

        public override string Name => nameof(TcpIpDirect);
        public override bool IsConnected => _client.Connected;
        /// <summary>
        /// The setter casts, so assigning any settings object that is not a TCPSettings throws
        /// InvalidCastException.
        /// </summary>
        public override ConnectionLibSettings Settings
        {
            get => _settings;
            set => _settings = (TCPSettings)value;
        }

        public TcpIpDirect(ILogger logger)
          : base(logger)
        { }

        public override async Task<Result<bool, Error>> ConnectAsync(
          DeviceInfo deviceInfo, CancellationToken token)
        {
            try
            {
                // The device name is used only as a prefix in log messages.
                _currentDeviceAddress = deviceInfo.Name;
                // An already connected client is kept, and the call returns true at once, without
                // the delay.
                if (!IsConnected)
                {
                    _client.Dispose();
                    _client = new TcpClient(AddressFamily.InterNetwork);
                    var ip = _settings.IP;
                    var port = _settings.Port;

                    _logger.Info($"{_currentDeviceAddress} Подключение к {ip}:{port}");
                    // The read loop is started only after the connect completes, because GetStream
                    // needs a connected socket. If the token is cancelled during the delay that
                    // follows, the exception lands in the catch below and is returned as a
                    // connection error.
                    await _client.ConnectAsync(ip, port);

                    //Запускаем асинхронный прием сообщений
                    _asyncResult = StartListen(_client.GetStream());

                    //Даем прибору "время отойти"
                    await Task.Delay(_deviceReadyTime, token);
                }

                // Returns false rather than an error if the socket dropped after connecting, for
                // example because the peer closed during the delay and DataReceived closed the
                // client.
                return IsConnected;
            }
            catch (Exception ex)
            {
                _logger.Error($"{_currentDeviceAddress} Ошибка подключения: {ex.Message}", ex);
                return Error.ConnectionError(ex);
            }
        }

        //Прослушивание TCP.
        private IAsyncResult StartListen(NetworkStream stream)
            => stream.BeginRead(_receiveBuffer, 0, BUFFER_SIZE, new AsyncCallback(DataReceived), null);

        /// <summary>
        /// On success, reports the whole buffer length as sent.
        /// </summary>
        public override async Task<Result<int, Error>> SendAsync(Memory<byte> buffer, CancellationToken token)
        {
            try
            {
                // Cleared before the request goes out, so its reply is kept even if it arrives
                // before ReceiveAsync starts waiting.
                resetEvent.Reset();
                await _client.GetStream().WriteAsync(buffer, token);
                // The hex dump is logged only after the write succeeds, so a failed send shows up
                // only as an error.
                _logger.RawMessages($"{_currentDeviceAddress} >> {BitConverter.ToString(buffer.ToArray())}");
                return buffer.Length;
            }
            catch (Exception ex)
            {
                _logger.Error($"{_currentDeviceAddress} Ошибка отправки: {ex.Message}", ex);
                return Error.ConnectionError(ex);
            }
        }

        /// <summary>
        /// Blocks the calling thread on the event instead of awaiting. Any time limit has to come
        /// from the token: cancellation makes Wait throw, and that is returned as a connection
        /// error.
        /// </summary>
        public override async Task<Result<Memory<byte>, Error>> ReceiveAsync(CancellationToken token)
        {
            try
            {
                resetEvent.Wait(token); // ждем пакет или срабатывания таймаута

                // Reset once the packet is taken, so the next one is kept for the next call.
                var result = _resultBuffer;
                resetEvent.Reset();
                return result;
            }
            catch (Exception ex)
            {
                _logger.Error($"{_currentDeviceAddress} Ошибка получения: {ex.Message}", ex);
                return Error.ConnectionError(ex);
            }
        }

        //НЕ async void!!!
        private void DataReceived(IAsyncResult asyncResult)
        {
            try
            {
                // After a disconnect, the callback can still run for the read that was pending.
                // Returning here ends the loop without calling EndRead.
                if (!IsConnected)
                    return;

                var stream = _client.GetStream();
                // Each completed read counts as one packet, whatever its length up to BUFFER_SIZE.
                var n = stream.EndRead(asyncResult);
                // A zero-byte read means the peer closed: the client is closed too, so
                // IsConnected reports it, and reading stops.
                if (n == 0)
                {
                    _client.Close();
                    return;
                }
                // While the event is set, further packets are logged nowhere and dropped until
                // ReceiveAsync takes the one held or the next SendAsync resets it.
                if (!resetEvent.IsSet)
                {
                    // Copies the bytes because the next BeginRead reuses _receiveBuffer.
                    var message = _receiveBuffer[..n];

                    _logger.RawMessages($"{_currentDeviceAddress} << {BitConverter.ToString(message)}");
                    _resultBuffer = message;
                    resetEvent.Set();
                }
                // Starts the next read with the same callback, which keeps the loop going. The
                // loop ends on a zero-byte read or on any exception, because this line is then not
                // reached.
                stream.BeginRead(_receiveBuffer, 0, BUFFER_SIZE, new AsyncCallback(DataReceived), null);
            }
            catch (ObjectDisposedException)
            { }
            catch (SocketException sx)
            {
                // Socket errors are logged only at debug level, and listening stops because no
                // further read is started.
                _logger.Debug($"Socket error: {sx.SocketErrorCode}");
            }
            catch (Exception ex)
            {
                _logger.Error($"DataReceived error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Failures are only logged, so that DisconnectAsync goes on to close the client.
        /// </summary>
        private void EndReceive(NetworkStream stream)
        {
            try
            {
                stream.Close();
            }
            catch (Exception ex)
            {
                _logger.Debug($"End read error: {ex.Message}");
            }
        }

        public override Task<Result<bool, Error>> DisconnectAsync(CancellationToken token)
        {
            try
            {
                // Disconnecting while already disconnected counts as success and returns true.
                if (!IsConnected)
                    return Task.FromResult(Result.Success<bool, Error>(!_client.Connected));

                // The address is cleared before the closing log line, so the "connection closed"
                // message has no device prefix.
                _currentDeviceAddress = string.Empty;

                EndReceive(_client.GetStream());

                _client.Close();

                _logger.Info($"{_currentDeviceAddress} Соединение закрыто");
                // Returns true when the client is no longer connected after Close.
                return Task.FromResult(Result.Success<bool, Error>(!_client.Connected));
            }
            catch (Exception ex)
            {
                _logger.Error($"{_currentDeviceAddress} Ошибка закрытия соединения: {ex.Message}", null);
                return Task.FromResult(Result.Failure<bool, Error>(Error.ConnectionError(ex)));
            }
        }
    }
}
