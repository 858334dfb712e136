/*
 * Talks to a meter through a Bluetooth module on a serial port. ConnectAsync opens the port if it
 * is closed and pairs with the meter through ConnectToCE901, remembering the paired device so that
 * a second connect to the same IECAddress skips pairing. SendAsync writes a packet and keeps it as
 * the last request. ReceiveAsync reads the reply through BeginRead, whose callback releases a
 * ManualResetEventSlim. When a reply contains "No par", it waits, pairs again and re-sends the
 * kept request, up to three times. The receive buffer, the pending read and the current device are
 * shared by every call, so calls must not overlap.
 */
using CeUpgraderCommon;
using CSharpFunctionalExtensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CeUpgrChannelCE901
{
    public class CeUpgrChannelCE901 : IConnectionLib
    {
        private ConnectToCE901 _connectToCE901;
        private SerialPort _serialPort;
        /// <summary>
        /// One buffer serves every read, so each receive copies out only the bytes it got before
        /// the next read overwrites them.
        /// </summary>
        private readonly byte[] _receiveBuffer = new byte[BUFFER_SIZE];
        /// <summary>
        /// Set by ReadCallback when a read ends, and reset before each new BeginRead.
        /// </summary>
        private readonly ManualResetEventSlim _resetEvent = new(false);
        /// <summary>
        /// Not null while a BeginRead is outstanding, and cleared once its bytes are taken.
        /// </summary>
        private AsyncState _pendingRead;
        /// <summary>
        /// The last packet sent, sent again after a re-pair.
        /// </summary>
        private Memory<byte> _lastRequest;
        /// <summary>
        /// ConnectToMeter compares its IECAddress with the requested device's to decide whether
        /// pairing can be skipped; replacing it with a new DeviceInfo forces the next connect to
        /// pair.
        /// </summary>
        internal DeviceInfo _currentDevice = new();
        internal string connectedDevice = string.Empty;
        /// <summary>
        /// Used by WaitBLE as the pause before pairing again after a "No par" reply.
        /// </summary>
        internal TimeSpan _timeToSleepBeforeReconnect = TimeSpan.FromMinutes(2);

        private CE901Settings _settings = new();

        private const string BLE_PASS_PARAM_NAME = "blePass";

        private const int BUFFER_SIZE = 2048;
        private const int MAX_INPUT_BUFFER = 238; // лимит модуля составляет 238 байт
        /// <summary>
        /// Keys that ConnectToMeter reads from the device settings.
        /// </summary>
        private static readonly IDictionary<string, object> _requiredSettings = new Dictionary<string, object>
        {
            { "IECAddress", string.Empty },
            { BLE_PASS_PARAM_NAME, string.Empty }
        };

        /// <summary>
        /// Tested against the reply decoded as ASCII; a match means the module has lost its pairing
        /// with the meter.
        /// </summary>
        private static readonly Regex _regexNoPair = new("No par");
        /// <summary>
        /// How many replies ReceiveAsync reads before giving up, counting one re-pair per "No par"
        /// reply.
        /// </summary>
        private const int _tryCount = 3;

        public override string Name => "CE901";

        public CeUpgrChannelCE901(ILogger logger) : base(logger)
        {
            _connectToCE901 = new(this, logger);
            _serialPort = new();
        }

        public override bool IsConnected => _serialPort.IsOpen;
        public override ConnectionLibSettings Settings
        {
            get => _settings;
            // Throws InvalidCastException for any settings object that is not a CE901Settings.
            set => _settings = (CE901Settings)value;
        }

        public override IDictionary<string, object> RequiredSettings() => _requiredSettings;

        public override async Task<Result<bool, Error>> ConnectAsync(DeviceInfo deviceInfo, CancellationToken token)
        {
            // Taken once so the catch reports the same port name that was opened.
            CE901Settings settings = _settings;
            try
            {
                // The port stays open between connects, and then only the pairing step runs.
                if (!IsConnected)
                {
                    OpenPort(settings);
                }

                Result<bool, Error> connectResult = await ConnectToMeter(deviceInfo, token);
                if (connectResult.IsFailure)
                {
                    return connectResult.Error;
                }

                // Success carries whether the port is open, not the pairing result.
                return Result.Success<bool, Error>(IsConnected);
            }
            catch (Exception e)
            {
                string message = $"{settings.PortName} ошибка открытия порта: {e.Message}";
                _logger.Error(message, e);
                return Result.Failure<bool, Error>(Error.ConnectionError(message, e));
            }
        }

        private void OpenPort(CE901Settings settings)
        {
            _serialPort.PortName = settings.PortName;
            _serialPort.BaudRate = settings.BaudRate;
            _serialPort.Parity = settings.Parity;
            _serialPort.DataBits = settings.DataBits;
            _serialPort.StopBits = settings.StopBits;
            _serialPort.Open();
            _logger.Info($"{settings.PortName} открыт");
        }

        private async Task<Result<bool, Error>> ConnectToMeter(DeviceInfo deviceInfo, CancellationToken token)
        {
            try
            {
                string adress = deviceInfo.Settings["IECAddress"].ToString();
                // A repeated connect to the same address, such as "1234" twice, returns true at
                // once without pairing again.
                if (_currentDevice.Settings.TryGetValue("IECAddress", out object currentAdress))
                {
                    if (adress == currentAdress.ToString())
                    {
                        return true;
                    }
                }

                string pass = deviceInfo.Settings[BLE_PASS_PARAM_NAME].ToString();
                Result<bool, Error> connectResult = await _connectToCE901.ConnectToDevice(adress, pass, token);
                // Pairing that ends with no RSSI signal leaves the meter unlinked.
                if (connectResult.IsSuccess && !connectResult.Value)
                {
                    return Error.ConnectionError("ПУ не подключено");
                }

                // On failure the previous device stays cached.
                if (connectResult.IsSuccess)
                {
                    _currentDevice = deviceInfo;
                }

                return connectResult;
            }
            catch (Exception e)
            {
                string Message = $"Ошибка подключения: {e.Message}";
                _logger.Error(Message, e);
                return Error.ConnectionError(Message);
            }
        }

        public override async Task<Result<int, Error>> SendAsync(Memory<byte> buffer, CancellationToken token)
        {
            try
            {
                // Rejected before anything is written: a 239-byte packet fails, and a 238-byte one
                // is sent.
                if (buffer.Length > MAX_INPUT_BUFFER)
                {
                    string message = $"Слишком большой пакет данных ({buffer.Length}), предел: {MAX_INPUT_BUFFER}";
                    _logger.Error(message);
                    return Error.DeviceError(message);
                }

                await _serialPort.BaseStream.WriteAsync(buffer, token);
                // Stored only after a successful write. Memory<byte> is a view of the caller's
                // array, not a copy, so changes the caller makes later reach the re-send.
                _lastRequest = buffer;
                _logger.RawMessages($"{_serialPort.PortName} >> {BitConverter.ToString(buffer.ToArray())}");
                // Each send returns only after a fixed 100 ms pause.
                await Task.Delay(100);
                return buffer.Length;
            }
            catch (Exception e)
            {
                string message = $"{_serialPort.PortName} Ошибка отправки: {e.Message}";
                _logger.Error(message, e);
                return Error.ConnectionError(message, e);
            }
        }

        public override async Task<Result<Memory<byte>, Error>> ReceiveAsync(CancellationToken token)
        {
            // Example: the first reply reads "No par", so the module is paired again and the
            // request re-sent; the second reply is normal and is returned. Three "No par" replies
            // in a row end with a device error.
            for (int i = 0; i < _tryCount; i++)
            {
                Result<Memory<byte>, Error> response = await ReceiveAsyncLocal(token);
                if (response.IsFailure)
                {
                    return response.Error;
                }

                string responseString = Encoding.ASCII.GetString(response.Value.Span);
                if (_regexNoPair.IsMatch(responseString))
                {
                    // Pairing sends through this channel too, so the request is kept before it.
                    Memory<byte> request = _lastRequest;
                    await WaitBLE();
                    DeviceInfo device = _currentDevice;
                    // Clearing the cached device makes ConnectToMeter's address check fail, so
                    // ConnectToDevice really pairs again.
                    _currentDevice = new();
                    // ConnectAsync also reopens the port if it was closed in the meantime.
                    Result<bool, Error> connectResult = await ConnectAsync(device, token);
                    if (connectResult.IsFailure)
                    {
                        return connectResult.Error;
                    }

                    Result<int, Error> sendResult = await SendAsync(request, token);
                    if (sendResult.IsFailure)
                    {
                        return sendResult.Error;
                    }
                }
                else
                {
                    return response;
                }
            }

            return Error.DeviceError("ПУ не подключено");
        }

        private async Task<Result<Memory<byte>, Error>> ReceiveAsyncLocal(CancellationToken token)
        {
            try
            {
                Stream stream = _serialPort.BaseStream;
                token.ThrowIfCancellationRequested();

                // A read left pending on this port by a cancelled receive is waited for again, so
                // the bytes it brings are not lost.
                if (_pendingRead?.Stream != stream)
                {
                    // Reset before the new read starts, so a Set left from an earlier read cannot
                    // release this wait at once.
                    _resetEvent.Reset();
                    _pendingRead = new AsyncState() { Stream = stream };
                    await Task.Delay(25);
                    stream.BeginRead(_receiveBuffer, 0, BUFFER_SIZE, ReadCallback, _pendingRead);
                }
                // Cancellation throws here and leaves _pendingRead set, so the next receive on the
                // same stream waits for that read instead of starting another. If the port was
                // reopened, the stream differs and a new read starts.
                _resetEvent.Wait(token);

                int received = _pendingRead.Read;
                _pendingRead = null;
                // Copies the first received bytes into a new array, e.g. 5 bytes read gives bytes
                // 0 to 4. If EndRead failed, Read is still 0 and an empty reply is returned.
                byte[] read = _receiveBuffer[..received];
                _logger.RawMessages($"{_serialPort.PortName} << {BitConverter.ToString(read)}");
                return read.AsMemory();
            }
            catch (OperationCanceledException e)
            {
                _logger.Info($"{_settings.PortName} Получение отменено");
                return Error.ConnectionError(e);
            }
            catch (Exception e)
            {
                string Message = $"{_serialPort.PortName} Ошибка получения: {e.Message}";
                _logger.Error(Message, e);
                return Error.ConnectionError(Message, e);
            }
        }

        private void ReadCallback(IAsyncResult asyncResult)
        {
            AsyncState state = (AsyncState)asyncResult.AsyncState;
            Stream stream = state.Stream;
            try
            {
                state.Read = stream.EndRead(asyncResult);
            }
            catch (Exception)
            {
                // The port was closed under a read left pending: nothing was read.
            }
            // Set even when EndRead failed, so a waiting receive is always released.
            _resetEvent.Set();
        }

        public override async Task<Result<bool, Error>> DisconnectAsync(CancellationToken token)
        {
            try
            {
                if (IsConnected)
                {
                    // Forgetting the device makes the next ConnectAsync pair again.
                    _currentDevice = new();
                    _serialPort.Close();
                    _logger.Info($"{_serialPort.PortName} закрыт");
                }

                // Success carries true once the port is closed.
                return Result.Success<bool, Error>(!IsConnected);
            }
            catch (Exception e)
            {
                string Message = $"{_serialPort.PortName} Ошибка закрытия: {e.Message}";
                _logger.Error(Message, e);
                return Result.Failure<bool, Error>(Error.ConnectionError(Message, e));
            }
        }

        /// <summary>
        /// Holds the receive loop for _timeToSleepBeforeReconnect, two minutes by default, before
        /// the re-pair.
        /// </summary>
        private async Task WaitBLE()
        {
            _logger.Info("Ожидание пересброса модуля bluetooth");
            await Task.Delay(_timeToSleepBeforeReconnect);
        }
    }
}
