using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using CSharpFunctionalExtensions;

using CeUpgraderCommon;

namespace Device_MCP
{
    /// <summary>
    /// Квинтет устройства
    /// </summary>
    public class MCP_dev : IDeviceLib
    {
        /// <summary>
        /// подключение
        /// </summary>
        private readonly IConnectionLib connection;

        /// <summary>
        /// имя устройства
        /// </summary>
        public override string Name => "Device_MCP";

        /// <summary>
        /// Настройки коммуникации
        /// </summary>
        public override ProtocolSettings Settings
        {
            get => _settings;
            set
            {
                // The mode is written to the static MCP.need_NNCL flag, so it changes the framing
                // that CheckAnswer and the MCP library use for every instance, not only this one.
                // Assign Settings before any exchange starts.
                _settings = (MCPSettings)value;
                if (_settings.NeedNNCL == true)
                {
                    MCP.need_NNCL = 1;
                }
                else
                {
                    MCP.need_NNCL = 0;
                }
            }
        }

        /// <summary>
        /// Хранение настроек
        /// </summary>
        private MCPSettings _settings = new MCPSettings();

        /// <summary>
        /// Версия библиотеки
        /// </summary>
        private string LibVersion = "0";

        /// <summary>
        /// имя активного mac-адреса
        /// </summary>
        private const string MCP_MAC_PROP_NAME = "mcpMac";

        /// <summary>
        /// максимальное количество повторов запроса
        /// </summary>
        private const int REPEAT_CNT = 3;

        /// <summary>
        /// Активный мак адрес первый чар
        /// </summary>
        private string actveMac = string.Empty;

        /// <summary>
        /// Активный мак адрес в виде числа
        /// </summary>
        private uint active_mac_in_int = 0;

        /// <summary>
        /// Код ошибки
        /// </summary>
        private int res;

        /// <summary>
        /// Активный пароль
        /// </summary>
        private string activePass = string.Empty;

        /// <summary>
        /// ответ на отправку
        /// </summary>
        private List<byte> answer = new List<byte>();

        /// <summary>
        /// буфер для приема
        /// </summary>
        private readonly Memory<byte> _receiveBuffer = new byte[2048];

        /// <summary>
        /// Необходимые параметры конфигурации
        /// </summary>
        private static readonly IDictionary<string, object> _requiredSettings =
            new Dictionary<string, object> { { MCP_MAC_PROP_NAME, 0 } };

        /// <summary>
        /// конструктор
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="logger"></param>
        public MCP_dev(IConnectionLib connection, ILogger logger)
            : base(connection, logger)
        {
            // The reported library version is the file version of this assembly.
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);
            LibVersion = info.FileVersion;
        }

        /// <summary>
        /// Загрузить контейнер
        /// </summary>
        /// <param name="container">контейнер</param>
        /// <returns></returns>
        public override Result<int, Error> LoadContainer(FirmwareContainer container)
        {
            try
            {
                // The block length must be set before store_image so the library can split the
                // image. Values above 65535 are truncated by the ushort cast.
                ushort size = (ushort)container.BlockSize;
                MCP.set_data_peace_len(size);
                MCP.store_image(container.FirmwareBytesMemory.ToArray(), (uint)container.FirmwareBytesMemory.Length);
                // MAX_block_num is computed by the library from the stored image and becomes the
                // block count for the upload.
                return (int)MCP.MAX_block_num;
            }
            catch (Exception ex)
            {
                return _logger.UnexpectedDeviceError(ex);
            }
        }

        /// <summary>
        /// Проверка ответа
        /// </summary>
        /// <param name="buf_recived">буфер приема</param>
        /// <returns>true - корректные</returns>
        private bool CheckAnswer(Span<byte> buf_recived)
        {
            bool res = false;
            // Without NNCL the frame is complete once the little-endian length at bytes 8..9, plus
            // 6, has arrived. For example, bytes 0x10,0x00 give 16 + 6 = 22 bytes needed.
            if (MCP.need_NNCL == 0)
            {
                if (buf_recived.Length >=10)
                {
                    ushort len = 0;
                    len = (ushort)(buf_recived[8] & 0xFF);
                    len |= (ushort)(buf_recived[9] << 8);
                    len += 6;
                    if (buf_recived.Length >= len)
                    {
                        res = true;
                    }
                }
            }
            else
            {
                // With NNCL a frame counts as complete only when it is at least 17 bytes long and
                // both starts and ends with 0xC0. A chunk that happens to end in 0xC0 is also
                // taken as complete.
                if (buf_recived.Length >= 17)
                {
                    if (buf_recived[0] == 0xC0 && buf_recived[buf_recived.Length - 1] == 0xC0)
                    {
                        res = true;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Необходимые параметры для конфигурации устройства
        /// </summary>
        /// <returns></returns>
        public override IDictionary<string, object> RequiredSettings()
        {
            return _requiredSettings;
        }

        /// <summary>
        /// Подключиться к устройству
        /// </summary>
        /// <param name="deviceInfo">для Ethernet DHCP не поддерживается</param>
        /// <returns>true - подключиление установлено</returns>
        public override async Task<Result<bool, Error>> ConnectToDevice(DeviceInfo deviceInfo, CancellationToken token)
        {
            try
            {
                // The MAC must be given as a decimal uint. If it does not parse, the connection
                // fails as a device error. A missing key or a settings object of another type
                // throws and is reported as a device error too.
                var mac = ((Dictionary<string, object>)deviceInfo.Settings)[MCP_MAC_PROP_NAME].ToString();
                if (uint.TryParse(mac, out active_mac_in_int))
                {
                    MCP.set_MAC(active_mac_in_int);
                }
                else
                {
                    return Error.DeviceError($"Неверный MAC-адрес: {mac}");
                }

                return await Channel.ConnectAsync(deviceInfo, token);
            }
            catch (Exception ex)
            {
                return _logger.UnexpectedDeviceError(ex);
            }
        }

        /// <summary>
        /// Запрос версии от устройства
        /// </summary>
        /// <param name="token">токен отмены</param>
        /// <returns>версия - ошибка</returns>
        public override async Task<Result<DeviceVersion, Error>> RequestVersion(CancellationToken token)
        {
            try
            {
                uint ln_send = MCP.req_PING();
                var txBuffer = new byte[ln_send];
                MCP.copy_mcp_buf(ref txBuffer, ln_send);
                var sndRslt = await SendAndReceive(txBuffer, token);
                if (sndRslt.IsFailure)
                {
                    return sndRslt.Error;
                }
                var answer = sndRslt.Value.ToArray();
                // answer_check returns 0xFFFF when the answer cannot be parsed. Otherwise it fills
                // the static MCP fields that are read next.
                if (MCP.answer_check(ref answer, (uint)answer.Length) != 0xFFFF)
                {
                    _logger.Info($"Получили сообщение с версией");

                    // The four version parts come from the last parsed answer held in static MCP
                    // fields.
                    return new DeviceVersion(MCP.device_SCSD_V0.ToString(), MCP.device_SCSD_V1.ToString(), MCP.device_SCSD_V2.ToString(), MCP.device_SCSD_V3.ToString());
                }
                else
                {
                    _logger.Error("Ошибка считывания версии");
                    return Error.DeviceError("Ошибка считывания версии");
                }
            }
            catch (Exception ex)
            {
                return _logger.UnexpectedDeviceError(ex);
            }
        }

        /// <summary>
        /// Запросить очистку
        /// </summary>
        /// <param name="token">токен отмены</param>
        /// <returns>true - устройство будет очищено</returns>
        public override Task<Result<bool, Error>> RequestClear(CancellationToken token)
        {
            // Для Квинтет необходимости в такой крманды нет // очистка будет после RequestInit
            return System.Threading.Tasks.Task.FromResult((Result<bool, Error>)true);
        }

        /// <summary>
        /// Выполняется в начале обновления
        /// Для Квинтет вызываем запрос статуса и если устройство требует инициализации - вызываем MCP.req_INIT
        /// </summary>
        /// <param name="token">токен отмены</param>
        /// <returns>true - инициализация выполнена успешна</returns>
        public override async Task<Result<int, Error>> RequestInit(CancellationToken token)
        {
            // The status answer decides whether to resume or start over. If the device needs no
            // init, the upload continues from last_block_num and INIT is never sent.
            uint ln_send = MCP.req_STATUS();
            var txBuffer = new byte[ln_send];
            MCP.copy_mcp_buf(ref txBuffer, ln_send);
            var sndRslt = await SendAndReceive(txBuffer, token);
            if (sndRslt.IsFailure)
            {
                return sndRslt.Error;
            }
            byte[] answer = sndRslt.Value.ToArray();
            int lastBlock = 0;
            if (MCP.answer_check(ref answer, (uint)answer.Length) != 0xFFFF)
            {
                // When the device asks for init, the upload restarts from block 0 and the device
                // is cleared by INIT.
                if (MCP.need_Init != 0)
                {
                    lastBlock = 0;
                    _logger.Info($"Принудительная очистка устройства. Повторная инициализация.");
                }
                else
                {
                    lastBlock = (int)MCP.last_block_num;
                    _logger.Info($"Устройство уже было проинициализировано. Продолжаем с блока {lastBlock}");
                    return lastBlock;
                }
            }
            else
            {
                _logger.Error("Ошибка инициализации");
                return Error.DeviceError("Ошибка инициализации");
            }
            if (MCP.need_Init != 0)
            {
                ln_send = MCP.req_INIT();
                // The status request buffer is reused, resized to the INIT length.
                Array.Resize(ref txBuffer, (int)ln_send);
                MCP.copy_mcp_buf(ref txBuffer, ln_send);
                sndRslt = await SendAndReceive(txBuffer, token);
                if (sndRslt.IsFailure)
                {
                    return sndRslt.Error;
                }
                answer = sndRslt.Value.ToArray();
                if (MCP.answer_check(ref answer, (uint)answer.Length) != 0xFFFF)
                {
                    _logger.Info($"Получили подтверждение инициализации");
                }
                else
                {
                    _logger.Info($"Подтверждение инициализации не получено");
                    return Error.DeviceError("Подтверждение инициализации не получено");
                }
            }
            return lastBlock;
        }

        /// <summary>
        /// Загрузить блок
        /// </summary>
        /// <param name="block">номер блока</param>
        /// <param name="token">токен</param>
        /// <returns>загруженнный блок</returns>
        public override async Task<Result<int, Error>> RequestSendBlock(int block, CancellationToken token)
        {
            try
            {
                // The device acknowledges each block separately, so a parse failure fails only
                // this block.
                uint ln_send = MCP.req_SEND_Block((uint)block);
                var txBuffer = new byte[ln_send];
                MCP.copy_mcp_buf(ref txBuffer, ln_send);
                var sndRslt = await SendAndReceive(txBuffer, token);
                if (sndRslt.IsFailure)
                {
                    return sndRslt.Error;
                }
                var answer = sndRslt.Value.ToArray();
                var strError = string.Empty;
                if (MCP.answer_check(ref answer, (uint)answer.Length) != 0xFFFF)
                {
                    _logger.Debug($"Передали блок № {block}");
                    return block;
                }
                else
                {
                    strError = $"Ошибка парсинга ответа MCP_req_SEND_Block";
                    _logger.Error(strError);
                    return Error.DeviceError(strError);
                }
            }
            catch (Exception exc)
            {
                return _logger.UnexpectedDeviceError(exc);
            }
        }

        /// <summary>
        /// Получить список пропущенных блоков
        /// </summary>
        /// <param name="token">токен отмены</param>
        /// <returns>список пропущенных или ошибка</returns>
        public override async Task<Result<IEnumerable<int>, Error>> RequestMissedBlocks(CancellationToken token)
        {
            _logger.Info($"Запрос пропущенных блоков");
            // When no block count is known yet, a status request comes first. Its value is not
            // used; only a failure stops here.
            if (MCP.MAX_block_num == 0)
            {
                var rsltStR = await RequestUploadState(token);
                if (rsltStR.IsFailure)
                {
                    return rsltStR.Error;
                }
            }
            // The missed-block map holds one bit per block, so its size in bytes is MAX_block_num
            // / 8, rounded up. It is requested in 128-byte parts.
            uint ln_need = MCP.MAX_block_num;
            ln_need = (ln_need + 7) / 8;
            uint pos_need = 0;
            var missBlocks = new List<int>();
            string strErr = "Ошибка запроса пропущенных блоков";
            do
            {
                _logger.Info($"Запрос части пропущенных блоков, часть № {pos_need / 128}");
                uint ln_send = MCP.req_READ_BLOCKS(pos_need);
                var txBuffer = new byte[ln_send];
                MCP.copy_mcp_buf(ref txBuffer, ln_send);
                var sndRslt = await SendAndReceive(txBuffer, token);
                if (sndRslt.IsFailure)
                {
                    return sndRslt.Error;
                }
                byte[] answer = sndRslt.Value.ToArray();
                if (MCP.answer_check(ref answer, (uint)answer.Length) != 0xFFFF)
                {
                    // The map is decoded only after the request for the last part, the one with
                    // 128 bytes or fewer left. For example, 1500 blocks give 188 bytes: part 0,
                    // then 60 bytes left, so part 128 is requested and then decoded.
                    if (ln_need <= 128)
                    {
                        ln_need = 0;
                        missBlocks.Clear();

                        // получить статистику
                        byte[] buffer = new byte[512];
                        MCP.get_map(ref buffer);
                        uint i = 0;
                        // Bits are read from the low bit up, and a 0 bit marks a missed block.
                        // Decoding stops once the index reaches MAX_block_num, because the fixed
                        // 512-byte buffer covers at most 4096 blocks.
                        for (int j = 0; j < 512; j++)
                        {
                            uint mapByte = buffer[j];
                            for (byte k = 0; k < 8; k++)
                            {
                                if ((mapByte & 1) == 0)
                                {
                                    missBlocks.Add((int)i);
                                }

                                i++;
                                mapByte = mapByte >> 1;

                                if (i >= MCP.MAX_block_num)
                                {
                                    break;
                                }
                            }

                            if (i >= MCP.MAX_block_num)
                            {
                                break;
                            }
                        }
                        _logger.Info($"Получили сообщение со статистикой загрузки");
                        return missBlocks;
                    }
                    else
                    {
                        ln_need -= 128;
                        pos_need += 128;
                    }
                }
                else
                {
                    strErr = $"Неудачный парсинг пропущенных блоков";
                    break; // ошибка парсинга ответа
                }
            }
            while (ln_need != 0);
            _logger.Error(strErr);
            return Error.DeviceError(strErr);
        }

        /// <summary>
        /// Запрос состояния загрузки образа
        /// </summary>
        /// <param name="token">токен отмены</param>
        /// <returns></returns>
        public override async Task<Result<uint, Error>> RequestUploadState(CancellationToken token)
        {
            uint ln_send = MCP.req_STATUS();
            var txBuffer = new byte[ln_send];
            MCP.copy_mcp_buf(ref txBuffer, ln_send);

            var sndRslt = await SendAndReceive(txBuffer, token);
            if (sndRslt.IsFailure)
            {
                return sndRslt.Error;
            }
            var answer = sndRslt.Value.ToArray();
            if (MCP.answer_check(ref answer, (uint)answer.Length) != 0xFFFF)
            {
                _logger.Info($"Получили сообщение со статистикой загрузки");
                return MCP.last_block_num;
            }
            var strErr = $"Неудачный парсинг статуса";
            _logger.Error(strErr);
            return Error.DeviceError(strErr);
        }

        /// <summary>
        /// Применить ПО
        /// </summary>
        /// <param name="deferredTime">таймаут возможного отложенного применения</param>
        /// <param name="token">токен отмены</param>
        /// <returns>Ответ сообщения Apply</returns>
        public override async Task<Result<bool, Error>> RequestApply(TimeSpan deferredTime, CancellationToken token)
        {
            uint ln_apply = MCP.req_APPLY();
            var txBuffer = new byte[ln_apply];
            MCP.copy_mcp_buf(ref txBuffer, ln_apply);
            var sndRslt = await SendAndReceive(txBuffer, token);
            if (sndRslt.IsFailure)
            {
                return sndRslt.Error;
            }
            var answer = sndRslt.Value.ToArray();
            var strErr = string.Empty;
            if (MCP.answer_check(ref answer, (uint)answer.Length) != 0xFFFF)
            {
                // A parsed answer can still carry a device error code, and only 0 counts as
                // applied. If the answer does not parse, the error carries an empty message.
                if (MCP.last_err_code == 0)
                {
                    _logger.Info($"Получили сообщение о применении");
                    return true;
                }
                else
                {
                    strErr = $"Ошибка применения: {MCP.last_err_code}";
                }
            }
            return Error.DeviceError(strErr);
        }

        /// <summary>
        /// Общий метод отправки запроса и получения ответа
        /// </summary>
        /// <param name="buffer">буфер данных для отправки</param>
        /// <param name="token">токен</param>
        /// <param name="isNeedAnswer"></param>
        /// <returns></returns>
        private async Task<Result<Memory<byte>, Error>> SendAndReceive(Memory<byte> buffer, CancellationToken token, bool isNeedAnswer = true)
        {
            try
            {
                // The timeout and the caller's token are joined into one source, so either one
                // stops both the send and the receive.
                using var cts = new CancellationTokenSource(Settings.Timeout);
                using var registration = token.Register(() => cts.Cancel());

                var sendResult = await Channel.SendAsync(buffer, cts.Token);
                if (sendResult.IsFailure)
                {
                    return sendResult.Error;
                }

                if (!isNeedAnswer)
                {
                    return Memory<byte>.Empty;
                }

                var receiveResult = await Channel.ReceiveAsync(cts.Token);
                if (receiveResult.IsFailure)
                {
                    if (cts.IsCancellationRequested)
                    {
                        return Error.Timeout();
                    }

                    return receiveResult.Error;
                }

                var firstBuffer = receiveResult.Value;

                // A frame that arrives whole is returned as it came from the channel, without
                // copying.
                if (CheckAnswer(firstBuffer.Span)) 
                {
                    return firstBuffer;
                }

                // copy to local buffer
                firstBuffer.CopyTo(_receiveBuffer.Slice(0, firstBuffer.Length));
                var offset = firstBuffer.Length;

                // receive and concatenate
                do
                {
                    // A cancellation here throws, so it is reported as a connection error rather
                    // than as Error.Timeout.
                    cts.Token.ThrowIfCancellationRequested();

                    receiveResult = await Channel.ReceiveAsync(cts.Token);
                    if (receiveResult.IsFailure)
                    {
                        if (cts.IsCancellationRequested)
                        {
                            return Error.Timeout();
                        }

                        return receiveResult.Error;
                    }

                    var receiveBytes = receiveResult.Value;
                    receiveBytes.CopyTo(_receiveBuffer.Slice(offset, receiveBytes.Length));
                    offset += receiveBytes.Length;

                } while (!CheckAnswer(_receiveBuffer.Slice(0, offset).Span));

                // The returned slice points into _receiveBuffer, which the next call overwrites.
                // Every caller copies it with ToArray before sending again.
                return _receiveBuffer.Slice(0, offset);
            }
            catch (Exception ex)
            {
                return Error.ConnectionError(ex.Message);
            }
        }
    }
}
