/*
 * Carries byte payloads over one TCP connection to a coordinator and hands back what each accepted
 * reply carries. ConnectAsync opens the socket and starts a read loop in which DataReceived rearms
 * itself after each successful read. SendAsync frames the payload with DataToG3, clears any
 * pending reply and writes it. ReceiveAsync blocks on resetEvent until the loop stores an accepted
 * frame in _resultBuffer or reports a failure, then strips the framing with G3ToData. Calls run as
 * ConnectAsync first, then SendAsync before each ReceiveAsync, because SendAsync is what drops a
 * stale reply.
 */
using CSharpFunctionalExtensions;

using CeUpgraderCommon;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;


namespace CeUpgrChannel838
{
    public partial class CE838Coordinator : IConnectionLib
    {

        private const int BUFFER_SIZE = 2048;

        public override string Name => "G3 CE838";

        public override bool IsConnected => _client.Connected;

        private TcpClient _client = new TcpClient(AddressFamily.InterNetwork);    // socket

        /// <summary>
        /// Shared target of every BeginRead; DataReceived copies the bytes out before it rearms the
        /// next read into this buffer.
        /// </summary>
        private readonly byte[] _receiveBuffer = new byte[BUFFER_SIZE];

        private Memory<byte> _tempBuffer = Memory<byte>.Empty;

        /// <summary>
        /// Pause after opening and after closing the connection; both waits honour the caller's
        /// token.
        /// </summary>
        private readonly static TimeSpan _reflectionTime = TimeSpan.FromSeconds(3);

        private string _currentDeviceAddress = null;

        private CE838Settings _settings = new CE838Settings();

        public override ConnectionLibSettings Settings
        {
            get => _settings;
            // A settings object of any other type throws InvalidCastException here.
            set => _settings = (CE838Settings)value;
        }

        /// <summary>
        /// ConnectAsync reads IECAddress from the device's settings whenever WorkWith is not
        /// Coordinator.
        /// </summary>
        static readonly IDictionary<string, object> _requiredSettings = new Dictionary<string, object> {
            { "IECAddress", string.Empty }
        };


        public CE838Coordinator(ILogger logger) : base(logger) { 
        
        }        
       
        /// <summary>
        /// Every instance returns the same static dictionary.
        /// </summary>
        public override IDictionary<string, object> RequiredSettings() => _requiredSettings;


        public override async Task<Result<bool, Error>> ConnectAsync(DeviceInfo deviceInfo, CancellationToken token)
        {
            try
            {
                // In coordinator mode the device's name is the address; otherwise its IECAddress
                // setting is. DataToG3 parses this text as a decimal ulong, and CheckAnswer
                // compares NCP reply addresses with it.
                if (_settings.WorkWith == DeviceType.Coordinator)
                    _currentDeviceAddress = deviceInfo.Name;
                else
                    _currentDeviceAddress = deviceInfo.Settings["IECAddress"].ToString();

                // An open connection is reused as is, so only the address changes when the socket
                // is already connected.
                if (!IsConnected)
                {
                    // A closed TcpClient cannot connect again, so a fresh one is built for each
                    // new connection.
                    _client.Dispose();
                    _client = new TcpClient(AddressFamily.InterNetwork);
                    var ip = _settings.IP;
                    var port = _settings.Port;
                    _logger.Info($"{_currentDeviceAddress} Подключение к {ip}:{port}");
                    await _client.ConnectAsync(ip, port);
                    // The read loop lives from here until a read fails or returns zero bytes.
                    _asyncResult = StartListen(_client.GetStream());                                       
                    // A cancellation during this wait throws and comes back through the catch as a
                    // connection error.
                    await Task.Delay(_reflectionTime, token);
                }

                return _client.Connected;
            }
            catch (Exception ex)
            {
                _logger.Error($"{_currentDeviceAddress} Ошибка подключения: {ex.Message}", ex);
                return Error.ConnectionError(ex);
            }
        }

        private IAsyncResult _asyncResult = null;
        private IAsyncResult StartListen(NetworkStream stream)
        {
          return stream.BeginRead(_receiveBuffer, 0, BUFFER_SIZE, this.DataReceived, null);

        }

        public override async Task<Result<int, Error>> SendAsync(Memory<byte> buffer, CancellationToken token)
        {
            try
            {
                var stream = _client.GetStream();
                var bytes = DataToG3(buffer.ToArray());
                // A reply left from an earlier request is dropped, so the reply to this one is
                // kept even if it arrives before ReceiveAsync starts waiting.
                _resultBuffer = Memory<byte>.Empty;
                resetEvent.Reset();
                await stream.WriteAsync(bytes, token);
                _logger.RawMessages($"{_currentDeviceAddress} >> {BitConverter.ToString(bytes)}");
                // Reports the caller's payload length, not the number of framed bytes written.
                return buffer.Length;
            }
            catch (Exception ex) 
            {
                _logger.Error($"{_currentDeviceAddress} Ошибка отправки: {ex.Message}", ex);
                return Error.ConnectionError(ex);
            }


        }

        public override async Task<Result<Memory<byte>, Error>> ReceiveAsync(CancellationToken token)
        {
            try
            {
                // Blocks the calling thread, with no timeout but the token, until DataReceived
                // signals; a cancelled token throws OperationCanceledException, which the catch
                // returns as a connection error.
                resetEvent.Wait(token);

                // The reply is taken out, so the event set again without a new reply (a socket
                // failure or a closed connection) leaves the buffer empty.
                var result = _resultBuffer;
                _resultBuffer = Memory<byte>.Empty;
                resetEvent.Reset();

                // A cancellation that lands just after the wait still discards the reply already
                // taken.
                token.ThrowIfCancellationRequested();

                if (result.IsEmpty)
                    return Error.ConnectionError($"{_currentDeviceAddress} Соединение разорвано");

                return G3ToData(result);

            }
            catch (Exception ex)
            {
                _logger.Error($"{_currentDeviceAddress} Ошибка получения: {ex.Message}", ex);
                return Error.ConnectionError(ex);
            }

        }

        /// <summary>
        /// Set means a reply, or a read failure, is pending for ReceiveAsync; SendAsync and
        /// ReceiveAsync reset it.
        /// </summary>
        private readonly ManualResetEventSlim resetEvent = new ManualResetEventSlim(false);

        /// <summary>
        /// Written by DataReceived before it sets resetEvent, and read by ReceiveAsync after the
        /// wait.
        /// </summary>
        Memory<byte> _resultBuffer = Memory<byte>.Empty;

        /// <summary>
        /// Read loop callback: keeps only the first accepted reply per ReceiveAsync wait and rearms
        /// the next read while the connection is open.
        /// </summary>
        private void DataReceived(IAsyncResult asyncResult)
        {
            try
            {
                // Once the socket is down the read is not rearmed, so the loop ends and the waiter
                // wakes with an empty buffer, which ReceiveAsync reports as a broken connection.
                if (!IsConnected)
                {
                    resetEvent.Set();
                    return;
                }

                var stream = _client.GetStream();
                // Any exception from here on ends the loop: each catch block releases the waiter,
                // and none starts another read.
                var bytesRead = stream.EndRead(asyncResult);

                // Zero bytes: the coordinator closed the connection, so it is closed here too and
                // the waiting receiver released, with no further read.
                if (bytesRead == 0)
                {
                    _client.Close();
                    resetEvent.Set();
                    return;
                }

                // While a reply still waits to be taken, newly read bytes are dropped, though
                // reading goes on.
                if (!resetEvent.IsSet)
                {
                    // A range on an array yields a new array, so the reply kept below survives the
                    // next BeginRead overwriting _receiveBuffer.
                    var buff = _receiveBuffer[..bytesRead];
                    _logger.RawMessages($"{_currentDeviceAddress} << {BitConverter.ToString(buff)}");
                    var parsed = ParseMessage(buff);
                    // Frames that ParseMessage rejects (another device, bad CRC, service messages)
                    // leave the waiter blocked until a later read.
                    if (parsed.IsSuccess)
                    {
                        _resultBuffer = parsed.Value;
                        resetEvent.Set();
                    }
                }


                // Must run on every other path that returns normally, or the connection stops receiving.
                stream.BeginRead(_receiveBuffer, 0, BUFFER_SIZE, DataReceived, null);

            }
            catch (ObjectDisposedException)
            {

                resetEvent.Set();
            }
            catch (SocketException ex)
            {
                _logger.Debug($"Socket error: {ex.SocketErrorCode}");
                resetEvent.Set();
            }
            catch (Exception ex)
            {
                _logger.Error($"DataReceived error: {ex.Message}", ex);
                resetEvent.Set();
            } 
        }

        /// <summary>
        /// Errors while closing the stream are only logged, so DisconnectAsync still goes on to
        /// close the client.
        /// </summary>
        private void EndReceive(NetworkStream stream)
        {
            try
            {
                stream.Close();
            }
            catch (System.Exception ex)
            {
                 _logger.Debug($"End read error: {ex.Message}");
            }           
        }


        public override async Task<Result<bool, Error>> DisconnectAsync(CancellationToken token)
        {
            try
            {
                if (IsConnected)
                {
                    _currentDeviceAddress = string.Empty;
                    EndReceive(_client.GetStream());
                    _client.Close();
                    _logger.Info($"{_currentDeviceAddress} Соединение закрыто");
                    return !IsConnected;
                }

                return !IsConnected;
            }
            catch (Exception ex)
            {
                _logger.Error($"{_currentDeviceAddress} Ошибка закрытия соединения: {ex.Message}");
                return Error.ConnectionError(ex);
            }
            finally 
            {
                // Runs on every path, including after an error; because it sits in finally, a
                // cancellation here escapes as an exception rather than as a Result.
                await Task.Delay(_reflectionTime, token);
            } 
        }
    }
}
