/*
 * Carries bytes over a serial port through the shared connection interface. ConnectAsync opens the
 * port with the current RS232Settings, and SendAsync and ReceiveAsync then use the port's base
 * stream. Before the port is open, or after DisconnectAsync, that stream access throws, and the
 * call returns a failure result. Every receive reuses one buffer field and copies its bytes out
 * before returning.
 */
using System;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CeUpgraderCommon;
using CSharpFunctionalExtensions;

namespace CeUpgrChannelRS232
{
    public class Rs232Channel : IConnectionLib
    {
        /// <summary>
        /// A single ReceiveAsync returns at most this many bytes. Any further bytes are left for
        /// the next call.
        /// </summary>
        private const int BUFFER_SIZE = 2048;
        
        public  override  string Name => "RS232";

        private readonly  SerialPort           _serialPort = new SerialPort();
        /// <summary>
        /// Reused by every ReceiveAsync. Each result is copied out by range slicing, so a later
        /// read cannot overwrite bytes already returned.
        /// </summary>
        private readonly  byte[]               _receiveBuffer = new byte[BUFFER_SIZE];
        private readonly  ManualResetEventSlim _resetEvent = new(false);
        private           RS232Settings        _settings   = new RS232Settings();

        public Rs232Channel(ILogger logger) : base(logger) { }

        public override bool IsConnected => _serialPort.IsOpen;

        public override ConnectionLibSettings Settings
        {
            get => _settings;
            // The cast throws InvalidCastException for any settings object that is not an
            // RS232Settings.
            set => _settings = (RS232Settings) value;
        }

        public override async Task<Result<bool, Error>> ConnectAsync(DeviceInfo deviceInfo, CancellationToken token)
        {
            // Taken once, so the error message names the port from the same settings used to open
            // it.
            var settings = _settings;
            try
            {
                // An already open port is not reconfigured, so changed settings only take effect
                // after a disconnect.
                if (!IsConnected)
                    OpenPort(settings);
                return Result.Success<bool, Error>(IsConnected);
            }
            catch (Exception e)
            {
                var message = $"{settings.PortName} ошибка открытия порта: {e.Message}";
                _logger.Error(message, e);
                return Result.Failure<bool, Error>(Error.ConnectionError(message, e));
            }
        }

        private void OpenPort(RS232Settings settings)
        {
            // All parameters are set before Open. Open throws if the port cannot be opened, and
            // ConnectAsync turns that into a failure.
            _serialPort.PortName = settings.PortName;
            _serialPort.BaudRate = settings.BaudRate;
            _serialPort.Parity   = settings.Parity;
            _serialPort.DataBits = settings.DataBits;
            _serialPort.StopBits = settings.StopBits;
            _serialPort.Open();
            _logger.Info($"{settings.PortName} открыт");
        }

        public override async Task<Result<int, Error>> SendAsync(Memory<byte> buffer, CancellationToken token)
        {
            try
            {
                var stream = _serialPort.BaseStream;
                await stream.WriteAsync(buffer, token);
                // The flush ignores the token, so cancellation cannot interrupt it.
                await stream.FlushAsync();
                _logger.RawMessages($"{_serialPort.PortName} >> {BitConverter.ToString(buffer.ToArray())}");
                // A fixed 50 ms pause follows every write and cannot be cancelled. The int is then
                // converted to a success result, so a 10-byte buffer yields 10.
                await Task.Delay(50);
                return buffer.Length;
            }
            catch (Exception e)
            {
                var message = $"{_serialPort.PortName} Ошибка отправки: {e.Message}";
                _logger.Error(message, e);
                return Result.Failure<int, Error>(Error.ConnectionError(message, e));
            }
        }

        public override async Task<Result<Memory<byte>, Error>> ReceiveAsync(CancellationToken token)
        {
            try
            {
                var stream = _serialPort.BaseStream;
                token.ThrowIfCancellationRequested();
                // Cancelling closes the stream so that a blocked read ends with an exception.
                // Disposing the registration at method exit stops a later cancellation from
                // closing the stream.
                using var tokenRegistration = token.Register(() => stream.Close());
                // Cancellation during this 20 ms pause throws OperationCanceledException, which
                // the first catch handles.
                await Task.Delay(20, token);
                // Returns as soon as any bytes arrive, up to 2048. For example, 5 waiting bytes
                // give read = 5 and a 5-byte result.
                var read = await stream.ReadAsync(_receiveBuffer, token);
                var received = _receiveBuffer[..read];
                _logger.RawMessages($"{_serialPort.PortName} << {BitConverter.ToString(received)}");
                return received.AsMemory();
            }
            catch (OperationCanceledException e)
            {
                _logger.Info($"{_settings.PortName} Получение отменено");
                // Cancellation is logged at info level and returns a failure without a message
                // text.
                return Error.ConnectionError(e);
            }
            catch (Exception e)
            {
                var message = $"{_serialPort.PortName} Ошибка получения: {e.Message}";
                _logger.Error(message, e);
                return Error.ConnectionError(message, e);
            }
        }

        public override async Task<Result<bool, Error>> DisconnectAsync(CancellationToken token)
        {
            try
            {
                if (IsConnected)
                {
                    _serialPort.Close();
                    _logger.Info($"{_serialPort.PortName} закрыт");
                }
                // Succeeds with true whenever the port ends up closed, including when it was never
                // open.
                return Result.Success<bool, Error>(!IsConnected);
            }
            catch (Exception e)
            {
                var message = $"{_serialPort.PortName} Ошибка закрытия: {e.Message}";
                _logger.Error(message, e);
                return Result.Failure<bool, Error>(Error.ConnectionError(message, e));
            }
        }
    }
}
