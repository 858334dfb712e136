/*
 * Runs a firmware upgrade on a device over an IConnectionLib channel using NCP commands wrapped in
 * SLIP framing. Each request builds an ncpCmd around one command object, packs and SLIP-encodes
 * it, and passes it to SendAndReceive. SendAndReceive gathers reply chunks until the buffer passes
 * the 0x06 marker and CRC check, then decodes the reply and parses it back into the same ncpCmd;
 * the caller branches on the resulting command type. _hexFile is set only by LoadContainer, and
 * clear, init and block sending all read it. RequestVersion sets isLanritix, which later selects
 * the deferred-apply command and how its acknowledgement is checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CeUpgraderCommon;
using CSharpFunctionalExtensions;
using CeUpgrDeviceM2.NCP;
using System.Diagnostics;

namespace CeUpgrDeviceM2
{
    /// <summary>
    /// Failures come back as Result errors instead of exceptions; methods with a try/catch turn
    /// unexpected exceptions into logged device errors.
    /// </summary>
    public class DeviceNCP : IDeviceLib
    {
        /// <summary>
        /// Key looked up in DeviceInfo.Settings by ConnectToDevice to decide whether to enter
        /// low-power UART mode.
        /// </summary>
        private const string UART_MODE_PARAM_NAME = "isUART";
        private HexFile _hexFile;
        /// <summary>
        /// Returned as is by RequiredSettings, so every instance shares this one mutable
        /// dictionary; UART mode defaults to off.
        /// </summary>
        private static readonly IDictionary<string, object> _requiredSettings = new Dictionary<string, object>
        {
            { UART_MODE_PARAM_NAME, false }
        };

        public override ProtocolSettings Settings { get; set; } = new();

        /// <summary>
        /// Set to true after OnUARTMode gets a framed reply, and cleared when uartModeTimer
        /// elapses.
        /// </summary>
        private bool isUARTModeOn;

        /// <summary>
        /// Interval is assigned on each start from Settings.Timeout, the same value sent to the
        /// device in the set-mode command.
        /// </summary>
        private readonly System.Timers.Timer
            uartModeTimer =
                new(); // 5.1 таймер режима пониженного потребления для выхода из него по окончанию таймера

        private FirmwareContainer _firmwareContainer;
        /// <summary>
        /// True when the whois reply lists more than one version; it selects the deferred-apply
        /// command class and which acknowledgement byte counts as success.
        /// </summary>
        private bool isLanritix;
        /// <summary>
        /// RequestSendBlock switches to broadcast only when this equals the decimal text of
        /// UInt64.MaxValue; the empty initial value takes the unicast path.
        /// </summary>
        private string activeMac = string.Empty;

        /// <summary>
        /// Passed to NCPFuIntegr as the first argument when asking the device which blocks it is
        /// missing.
        /// </summary>
        private uint numberOfMissedBlocks = 32; //32 пакета максимальное количество запрашиваемых пакетов


        public DeviceNCP(IConnectionLib channel, ILogger logger) : base(channel, logger)
        {
            // Subscribed once here, so each later StartUARTTimer reuses the same handler.
            uartModeTimer.Elapsed += UartModeTimer_Elapsed;
        }

        public override string Name => "CE838 M2";

        //Режим UART (пониженного потребления) - 5.1
        private void UartModeTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            // System.Timers.Timer repeats by default, so it is stopped here to make the low-power
            // window end once.
            uartModeTimer.Stop();
            isUARTModeOn = false;
        }

        private void StartUARTTimer(TimeSpan interval)
        {
            // Converted to milliseconds, e.g. a 30 s timeout gives 30000; System.Timers.Timer
            // rejects an interval of zero or less with ArgumentException.
            uartModeTimer.Interval = interval.TotalMilliseconds;
            uartModeTimer.Start();
        }

        //Режим UART (пониженного потребления) - 5.1
        private async Task<Result<bool, Error>> OnUARTMode(CancellationToken token)
        {
            var timeout = Settings.Timeout;
            // The mode duration is sent in whole seconds and the fraction is dropped, e.g. 2.9 s
            // becomes 2.
            var cmd = new ncpCmd
            {
                Cmd = new NCPSetMode(NCPSetMode.Mode.TASK_MODE_NCP, (int)timeout.TotalSeconds)
            };
            var result = await SendAndReceive(Utils.Util_data_to_slip(cmd.Pack()), token);
            if (result.IsFailure)
                return result.Error;
            // The result depends on whether the transport returned a frame that passed
            // CheckAnswer.
            cmd.Parse(result.Value.ToArray());
            // The local timer runs for the same span the device was told, so isUARTModeOn follows
            // the device's low-power window.
            StartUARTTimer(timeout); //запуск таймера установки режима пониженного потребления - 5.1
            isUARTModeOn = true; //Включаем режим с пониженным потреблением - 5.1 
            return true;
        }

        public override bool IsEqualVersion(DeviceVersion first, DeviceVersion second)
        {
            // Only Id, Version and Variant are compared; any other DeviceVersion fields do not
            // affect equality.
            return first.Id == second.Id && first.Version == second.Version && first.Variant == second.Variant;
        }

        public override Result<int, Error> LoadContainer(FirmwareContainer container)
        {
            _firmwareContainer = container;
            // Integer division drops a partial last block, e.g. 1000 bytes with BlockSize 256
            // gives 3; a BlockSize of 0 throws DivideByZeroException.
            var blocksCount = _firmwareContainer.FirmwareBytesMemory.Length / _firmwareContainer.BlockSize;
            // The block size is narrowed to ushort, so values above 65535 wrap around.
            _hexFile = new HexFile(container.FirmwareBytesMemory, (ushort)_firmwareContainer.BlockSize);
            return blocksCount;
        }

        private bool CheckAnswer(IEnumerable<byte> arr)
        {
            // A valid answer is SLIP-decoded, is longer than two bytes and starts with 0x06;
            // anything else, including a null decode, is rejected.
            var buff = Utils.Util_slip_to_data(arr);
            if (buff != null && buff.Count() > 2 && buff.First() == 0x06)
            {
                //last two bytes are crc
                var recCrc = BitConverter.ToUInt16(buff.TakeLast(2).Reverse().ToArray(), 0);
                // The CRC covers every byte before the last two, including the leading 0x06.
                var calculatedCrc = GetCRC(buff.SkipLast(2).ToArray());
                return recCrc == calculatedCrc;
            }

            return false;
        }

        private ushort GetCRC(byte[] buff)
        {
            // The shifts give polynomial 0x8005 (0x8000 | 0x0004 | 0x0001); the CRC is MSB-first
            // with initial value 0, no reflection and no final XOR.
            const ushort poly = (1 << 15) | (1 << 2) | (1);
            const ushort topBit = (1 << 15);

            ushort crc = 0; //Initial value
            foreach (var oneByte in buff)
            {
                // Each byte is XORed into the high half of the register and then shifted out one
                // bit at a time over the eight steps below.
                crc ^= (ushort)(oneByte << 8);
                for (int j = 0; j < 8; ++j) //Do eight times
                {
                    crc = ((crc & topBit) != 0) ? (ushort)((crc << 1) ^ poly) : (ushort)(crc << 1);
                }
            }

            return crc;
        }

        public override IDictionary<string, object> RequiredSettings()
        {
            return _requiredSettings;
        }

        public override async Task<Result<bool, Error>> ConnectToDevice(DeviceInfo deviceInfo, CancellationToken token)
        {
            // The channel must connect before any NCP command can be sent.
            var isConnected = await Channel.ConnectAsync(deviceInfo, token);
            if (isConnected.IsFailure)
                return isConnected.Error;
            var isNeedSetUartMode = false;
            //проверяем пониженное потребление
            if (deviceInfo.Settings.TryGetValue(UART_MODE_PARAM_NAME, out var useUART))
                isNeedSetUartMode = Convert.ToBoolean(useUART);

            if (isNeedSetUartMode)
            {
                //После подключения адаптера необходимо установить режим пониженного потребления 
                var isUartMode = await OnUARTMode(token);
                if (isUartMode.IsFailure)
                    return isUartMode.Error;
            }

            return true;
        }

        private async Task<Result<Memory<byte>, Error>> SendAndReceive(Memory<byte> buffer,
            CancellationToken token, bool isNeedAnswer = true)
        {
            try
            {
                // One timeout covers the send and every receive of this exchange together, not
                // each read separately.
                using var cts = new CancellationTokenSource(Settings.Timeout);
                // Cancelling the caller's token also cancels the local source; disposing the
                // registration unhooks it when the method returns.
                using var registration = token.Register(() => cts.Cancel());
                var sendResult = await Channel.SendAsync(buffer, cts.Token); // sending request
                if (sendResult.IsFailure)
                {
                    return sendResult.Error;
                }

                var receiveResult = await Channel.ReceiveAsync(cts.Token); // receiving reply
                if (receiveResult.IsFailure)
                {
                    // A timeout or cancellation is an error only when an answer is required; with
                    // isNeedAnswer false it yields empty memory as a success.
                    if (cts.IsCancellationRequested)
                        return isNeedAnswer ? Error.Timeout() : Memory<byte>.Empty;
                    return receiveResult.Error;
                }

                //собираем пакет
                var bufferReceived = receiveResult.Value;

                // If the first chunk is already a complete, CRC-valid frame, it is returned
                // without copying.
                if (CheckAnswer(bufferReceived.ToArray()))
                {
                    return bufferReceived;
                }

                // Otherwise chunks are appended and the whole accumulated buffer is checked again
                // after each read, until one check passes or the timeout ends the loop.
                var resultList = new List<byte>(bufferReceived.ToArray());
                while (true)
                {
                    // Throws OperationCanceledException, which the catch below turns into an
                    // unexpected device error instead of a timeout.
                    cts.Token.ThrowIfCancellationRequested();

                    receiveResult = await Channel.ReceiveAsync(cts.Token);
                    if (receiveResult.IsFailure)
                    {
                        if (cts.IsCancellationRequested)
                            return isNeedAnswer ? Error.Timeout() : Memory<byte>.Empty;
                        return receiveResult.Error;
                    }

                    resultList.AddRange(receiveResult.Value.ToArray());

                    if (CheckAnswer(resultList))
                    {
                        return resultList.ToArray().AsMemory();
                    }
                }
            }
            catch (Exception e)
            {
                return _logger.UnexpectedDeviceError(e);
            }
        }

        /// <summary>
        /// Запрос о версии откликнувшегося девайса
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public override async Task<Result<DeviceVersion, Error>> RequestVersion(CancellationToken token)
        {
            try
            {
                var cmd = new ncpCmd
                {
                    Cmd = new NcpWhois()
                };

                // SendAndReceive returns the raw SLIP frame, so the reply is decoded again before
                // parsing.
                var byteArrResult = await SendAndReceive(Utils.Util_data_to_slip(cmd.Pack()), token);
                if (byteArrResult.IsFailure)
                {
                    _logger.Error("Ошибка получения RequestVersion");
                    return byteArrResult.Error;
                }

                var byteArr = Utils.Util_slip_to_data(byteArrResult.Value.ToArray());
                cmd.Parse(byteArr);

                if (cmd.Cmd is NcpWhois whoIs)
                {
                    var vers = whoIs.Versions;
                    _logger.Info("Получили сообщение с версией: " + string.Join(" | ", vers));

                    // The version list is taken as non-empty; First on an empty list throws and is
                    // caught below.
                    isLanritix = vers.Count > 1;
                    if (isLanritix)
                    {
                        // This branch reads _hexFile, so LoadContainer must have run first; the
                        // version whose Hard matches the firmware's ProdHard text wins, otherwise
                        // the first listed version is used.
                        var hard = _hexFile.ProdHard.ToString();
                        return vers.FirstOrDefault(v => v.Hard == hard) ?? vers.First();
                    }

                    return vers.First();
                }
                else
                {
                    var msg = "Команда не найдена " + cmd;
                    _logger.Error(msg);
                    return Error.DeviceError(msg);
                }
            }
            catch (Exception e)
            {
                return _logger.UnexpectedDeviceError(e);
            }
        }

        /// <summary>
        /// Запрос от девайса отклика о очистке
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public override async Task<Result<bool, Error>> RequestClear(CancellationToken token)
        {
            try
            {
                // NCPInit with true asks the device to clear, while RequestInit sends the same
                // command with false to start an upload.
                var cmd = new ncpCmd()
                {
                    Cmd = new NCPInit(_hexFile, true)
                };


                var byteArrResult =
                    await SendAndReceive(Utils.Util_data_to_slip(cmd.Pack()), token);
                if (byteArrResult.IsFailure)
                    return byteArrResult.Error;

                var byteArr = Utils.Util_slip_to_data(byteArrResult.Value.ToArray());
                cmd.Parse(byteArr);

                if (cmd.Cmd is NCPInit)
                {
                    _logger.Info("Получили сообщение подтверждения очистки");
                    return true;
                }
                else
                {
                    var msg = $"Ошибка получения RequestClear: Команда не найдена {cmd}";
                    // A device-reported NCPError replaces the generic message with the error code.
                    if (cmd.Cmd is NCPError err)
                    {
                        msg = "Ошибка очистки :" + err.Error;
                    }

                    _logger.Error(msg);
                    return Error.DeviceError(msg);
                }
            }
            catch (Exception e)
            {
                return _logger.UnexpectedDeviceError(e);
            }
        }


        /// <summary>
        /// Запрос на общее состояние устройства (с места загрузки нужно получить количество полученных пакетов)
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        private async Task<Result<NCPStatus, Error>> RequestStatus(CancellationToken token)
        {
            // There is no try/catch here: RequestInit catches exceptions itself, but exceptions
            // from RequestUploadState reach its caller.
            var cmd = new ncpCmd
            {
                Cmd = new NCPStatus()
            };

            var byteArrResult =
                await SendAndReceive(Utils.Util_data_to_slip(cmd.Pack()), token);
            if (byteArrResult.IsFailure)
            {
                _logger.Error($"Ошибка запроса статуса {nameof(NCPStatus)}");
                return byteArrResult.Error;
            }

            var byteArr = Utils.Util_slip_to_data(byteArrResult.Value.ToArray());
            cmd.Parse(byteArr);
            if (cmd.Cmd is NCPStatus stat)
            {
                return stat;
            }

            var error = $"Ошибка получения {nameof(NCPStatus)} RequestInit получение результата";
            _logger.Error(error);
            return Error.DeviceError(error);
        }

        /// <summary>
        /// Запрос на инициализацию перед загрузкой ПО
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public override async Task<Result<int, Error>> RequestInit(CancellationToken token)
        {
            try
            {
                //узнаем статус (количество полученных пакетов) у девайса (0 - ожидание)
                var deviceStatus = await RequestStatus(token);
                if (deviceStatus.IsFailure)
                    return deviceStatus.Error;

                var stat = deviceStatus.Value;

                // A device resumes only if all five identity fields of its stored image match the
                // loaded hex file; any mismatch starts a fresh init.
                if (stat.ProdVariant == _hexFile.ProdVar && stat.ProdVersion == _hexFile.ProdVer &&
                    stat.ProdHard == _hexFile.ProdHard && stat.ProdId == _hexFile.ProdId &&
                    stat.Integr == _hexFile.Integr)
                {
                    var block = (int)stat.ProdLastBlock;
                    //проверяем по полученным данным (иногда сбой приводит к тому что не увеличивается ProdLastBlock)
                    //поэтому проверяем DataReceived на прирост  
                    var blockByBytesCount = (int)(stat.DataReceived / _hexFile.PartMaxSize);
                    if (blockByBytesCount > block + 1)
                    {
                        block = blockByBytesCount;
                    }

                    _logger.Info($"Устройство уже было проинициализировано. Продолжаем с блока {block}");

                    // Returned as the block index the caller continues sending from.
                    return block; //девайс уже проинициализирован
                }


                // Reached when no matching upload is in progress on the device.
                var cmd = new ncpCmd();
                cmd.Cmd = new NCPInit(_hexFile, false);

                var byteArrResult =
                    await SendAndReceive(Utils.Util_data_to_slip(cmd.Pack()), token);
                if (byteArrResult.IsFailure)
                    return byteArrResult.Error;

                var byteArr = Utils.Util_slip_to_data(byteArrResult.Value.ToArray());
                cmd.Parse(byteArr);

                // A device that already holds this firmware version answers with Err_EqualVersion,
                // which is reported as an incompatible version.
                if (cmd.Cmd is NCPError { Error: NcpErrors.Err_EqualVersion })
                {
                    _logger.Error("Нельзя инициализировать той же версией, что и в модуле");
                    return Error.IncompatibleVersion();
                }

                if (cmd.Cmd is NCPInit)
                {
                    _logger.Debug("Получили подтверждение инициализации");
                    // 0 tells the caller to send from the first block.
                    return 0;
                }

                var msg = "Ошибка инициализации";
                _logger.Error(msg);
                return Error.DeviceError(msg);
            }
            catch (Exception e)
            {
                return _logger.UnexpectedDeviceError(e);
            }
        }

        /// <summary>
        /// Отправка пакета на устройство
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        private async Task<Result<bool, Error>> RequestSendBlockBroadCast(ncpCmd cmd,
            CancellationToken token)
        {
            try
            {
                // An all-ones receiver address sends the block to every device, and it overwrites
                // the 0 set by RequestSendBlock.
                cmd.RAddr = UInt32.MaxValue;
                var byteArrResult =
                    await SendAndReceive(Utils.Util_data_to_slip(cmd.Pack()), token);
                if (byteArrResult.IsFailure)
                    return byteArrResult.Error;

                if (cmd.Cmd is NCPFuData)
                {
                    return true;
                }

                var msg = "Ошибка широковещательной отправки";
                _logger.Error(msg);
                return Error.DeviceError(msg);
            }
            catch (Exception e)
            {
                return _logger.UnexpectedDeviceError(e);
            }
        }

        public override async Task<Result<int, Error>> RequestSendBlock(int block, CancellationToken token)
        {
            try
            {
                var cmd = new ncpCmd();
                // The block payload comes from _hexFile by index; RAddr 0 is used for a
                // single-device send.
                cmd.Cmd = new NCPFuData((uint)block, _hexFile, _logger);
                cmd.RAddr = 0;

                //если для всех сделали одиннаковый адрес, то отправляем широковещательно на все
                //девайсы сразу
                if (activeMac == UInt64.MaxValue.ToString())
                {
                    // In broadcast mode the block number is returned as soon as a framed reply
                    // arrives.
                    var sendBlockResult = await RequestSendBlockBroadCast(cmd, token);
                    if (sendBlockResult.IsFailure)
                        return sendBlockResult.Error;
                    return block;
                }

                var byteArrResult =
                    await SendAndReceive(Utils.Util_data_to_slip(cmd.Pack()), token);
                if (byteArrResult.IsFailure)
                    return byteArrResult.Error;


                var byteArr = Utils.Util_slip_to_data(byteArrResult.Value.ToArray());

                cmd.Parse(byteArr);

                // The device echoes NCPFuData to confirm receipt, and the sent block number is
                // returned as the result.
                if (cmd.Cmd is NCPFuData)
                {
                    return block;
                }

                var error = "Ошибка разбора пакета";
                // An explicit NCPError is logged; other unparsable replies return an error without
                // logging.
                if (cmd.Cmd is NCPError)
                {
                    error = "Подтверждение с ошибкой";
                    _logger.Error(error);
                }

                return Error.DeviceError(error);
            }
            catch (Exception e)
            {
                return _logger.UnexpectedDeviceError(e);
            }
        }

        /// <summary>
        /// Запрос пропущенных пакетов
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public override async Task<Result<IEnumerable<int>, Error>> RequestMissedBlocks(
            CancellationToken token)
        {
            try
            {
                var cmd = new ncpCmd();
                // The device is asked for missing block numbers, limited by numberOfMissedBlocks.
                cmd.Cmd = new NCPFuIntegr(numberOfMissedBlocks, 0);

                _logger.Info("Запрос пропущенных блоков");
                var resultResponse = await SendAndReceive(Utils.Util_data_to_slip(cmd.Pack()), token);
                if (resultResponse.IsFailure)
                    return resultResponse.Error;

                var byteArr = Utils.Util_slip_to_data(resultResponse.Value.ToArray());

                cmd.Parse(byteArr);

                if (cmd.Cmd is NCPFuIntegr)
                {
                    _logger.Info("Получили сообщение с пропущенными блоками");
                    // Distinct removes repeated block numbers and keeps the order in which they
                    // first appear.
                    return ((NCPFuIntegr)cmd.Cmd).MissedBlocks.Distinct().ToList();
                }

                var error = "Ошибка получения пропущенных блоков";
                _logger.Error(error);
                return Error.DeviceError(error);
            }
            catch (Exception e)
            {
                return _logger.UnexpectedDeviceError(e);
            }
        }

        /// <summary>
        /// Количество полученных данных
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public override async Task<Result<uint, Error>> RequestUploadState(CancellationToken token)
        {
            // The device reports its upload progress as the byte count in DataReceived.
            var status = await RequestStatus(token);
            if (status.IsFailure)
                return status.Error;

            return status.Value.DataReceived;
        }

        public override async Task<Result<bool, Error>> RequestApply(TimeSpan deferredTime, CancellationToken token)
        {
            try
            {
                // Any positive delay takes the deferred path; zero or negative applies at once.
                if (deferredTime > TimeSpan.Zero)
                {
                    //запрашиваем отложенное применение при запросе применения по времени
                    return await DeferredApply(deferredTime, token);
                }

                var cmd = new ncpCmd()
                {
                    Cmd = new NCPFuApply()
                };

                // The device is expected to stay silent after apply, so the answer flag is false
                // and a timeout counts as success with an empty reply.
                var byteArrResult =
                    await SendAndReceive(Utils.Util_data_to_slip(cmd.Pack()), token, false);
                if (byteArrResult.IsFailure)
                    return byteArrResult.Error;

                var answer = byteArrResult.Value;

                // Any reply at all is treated as a failed apply; only silence until the timeout
                // means success.
                if (!answer.IsEmpty)
                {
                    var msg = "Ошибка применения";
                    _logger.Error(msg);
                    return Error.DeviceError(msg);
                }

                _logger.Info("Применение успешно");
                return true;
            }
            catch (Exception e)
            {
                return _logger.UnexpectedDeviceError(e);
            }
        }

        // 5.3. Отложенное применение ПО при помощи команды «Отложенное применение — NCPDeffApply»
        // Команда используется для включения НАДП в режиме отложенного применения
        // Команда предназначена для включения режима отложенного запуска НАДП. Такой режим удобен в первую очередь для крупнопанельных счётчиков, когда процедура обновления ПО подразумевает физическое участие человека, например, необходимо отключить сетевой кабель, или переставить перемычку.
        private NCPcmd_base GetDeffApplyClass(int defferedTime)
        {
            //для модуля с несколькими версиями другой класс, и ответ различается
            if (isLanritix)
                return new NCPLanritixDeffApply(defferedTime);
            // Devices that report a single version use the standard deferred-apply command.
            return new NCPDeffApply(defferedTime);
        }

        /// <summary>
        /// Byte 6 of the decoded frame holds the echoed command code; a frame shorter than seven
        /// bytes throws IndexOutOfRangeException, which DeferredApply catches.
        /// </summary>
        private bool CheckDeffApplyAnswer(Span<byte> buff)
        {
            //у модуля с несколькими версиями метка подтверждения 205, у остальных 213
            if (isLanritix)
                return (Ncpcmd)buff[6] == Ncpcmd.SetMode;
            return (Ncpcmd)buff[6] == Ncpcmd.DeffApply;
        }

        private async Task<Result<bool, Error>> DeferredApply(TimeSpan deferredTime, CancellationToken token)
        {
            try
            {
                // The delay is sent in whole seconds with the fraction dropped, e.g. 90.7 s
                // becomes 90.
                var defferedTimeParam = (int)deferredTime.TotalSeconds;
                var cmd = new ncpCmd()
                {
                    Cmd = GetDeffApplyClass(defferedTimeParam)
                };

                var byteArrResult =
                    await SendAndReceive((Utils.Util_data_to_slip(cmd.Pack())), token, false);
                if (byteArrResult.IsFailure)
                    return byteArrResult.Error;

                var buff = Utils.Util_slip_to_data(byteArrResult.Value.ToArray()).AsMemory();

                if (CheckDeffApplyAnswer(buff.Span))
                {
                    _logger.Info($"Команда на отложенное применение ({deferredTime}) отправлена");

                    return true;
                }

                var errMsg = "Ошибка отправки команды отложенного применения";
                _logger.Error(errMsg);
                return Error.DeviceError(errMsg);
            }
            catch (Exception e)
            {
                return _logger.UnexpectedDeviceError(e);
            }
        }
    }
}
