/*
 * Drives a firmware upgrade of one device over a channel using short command frames that begin
 * with a code from 0x41 to 0x44 followed by 0x80. LoadContainer must run first: it wraps the image
 * in a HexFile and sets the block size that RequestSendBlock, RequestUploadState and RequestApply
 * read. Each command sent to the device goes through SendAndReceive. SendAndReceive appends a
 * CRC16, SLIP-encodes the frame, then gathers channel chunks until a decoded reply passes
 * CheckAnswer or the timeout from Settings fires. Failed block sends are kept in a list that
 * RequestClear empties and RequestMissedBlocks reports.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CeUpgraderCommon;
using CSharpFunctionalExtensions;
namespace CeUpgrDevice838
{
    public class CE838: IDeviceLib
    {
        private const int BUFFER_SIZE = 2048;

        private HexFile _hexFile;

        public override string Name { get { return "CE838 Coordinator"; }}
        public override ProtocolSettings Settings { get; set; } = new ProtocolSettings();
        /// <summary>
        /// Collects reply chunks when the first chunk does not decode to a complete answer. Each
        /// exchange reuses it from offset 0, so a reply longer than BUFFER_SIZE bytes makes Slice
        /// throw, and SendAndReceive reports that as a connection error.
        /// </summary>
        private readonly Memory<byte> _receiveBuffer = new byte[BUFFER_SIZE]; // буфер ответа
        private int _blockSize = 512; // размер блока передачи
        /// <summary>
        /// Block indexes whose last send failed; a block is added once on failure and removed when
        /// a later send of it succeeds.
        /// </summary>
        private readonly List<int> _missedBlocks = new List<int>();
        private string _currentDeviceName = String.Empty;
        /// <summary>
        /// Index of the most recently acknowledged block, read by RequestUploadState.
        /// </summary>
        private int currentBlock=0;

        public CE838(IConnectionLib channel, ILogger logger) : base(channel, logger)
        {
        }

        public override Result<int, Error> LoadContainer(FirmwareContainer container)
        {
            _hexFile = new HexFile(container.FirmwareBytesMemory);
            _blockSize = container.BlockSize;
            // Integer division plus one: a 1700-byte image with 512-byte blocks gives 1700/512 =
            // 3, plus 1 = 4 blocks numbered 0 to 3, the last carrying 164 bytes.
            int quantityOfBlocks = _hexFile.HexBytes.Length / _blockSize + 1;
            _logger.Info(string.Format("Размер прошивки {0} CRC {1}", _hexFile.HexBytes.Length, _hexFile.CRC16));
            return quantityOfBlocks;

        }

        public override Task<Result<bool, Error>> ConnectToDevice(DeviceInfo deviceInfo, CancellationToken token)
        {
            _currentDeviceName = deviceInfo.Name;
            return Channel.ConnectAsync(deviceInfo, token);
        }

        private async Task<Result<int, Error>> SendAsync(Memory<byte> buffer, CancellationToken token)
        {
            // The frame CRC starts from 0xFFFF, while the image CRC in HexFile starts from 0.
            // BitConverter uses host byte order, so on a little-endian host the low CRC byte is
            // written first.
            var crc = Utils.Crc16(buffer.Span, Utils.MSG_INITIAL_CRC16);
            Memory<byte> frame = new byte[buffer.Length + 2];
            buffer.CopyTo(frame);
            byte[] crcBytes = BitConverter.GetBytes(crc);
            frame.Span[frame.Span.Length - 2] = crcBytes[0];
            frame.Span[frame.Span.Length - 1] = crcBytes[1];
            // The CRC is appended before SLIP encoding, so CRC bytes equal to 0xC0 or 0xDB are
            // escaped like any other data.
            return await Channel.SendAsync(Utils.Util_data_to_slip(frame), token);
        }
        private async Task<Result<Memory<byte>, Error>> SendAndReceive(Memory<byte> buffer,
            CancellationToken token, bool isNeedAnswer = true)
        {
            try
            {
                // One timeout covers the send and all receives together. The caller's token
                // cancels the same source, so caller cancellation is reported the same way as a
                // timeout.
                using var cts = new CancellationTokenSource(Settings.Timeout);
                using var registration = token.Register(() => { cts.Cancel(); });
                var sendRes = await SendAsync(buffer, cts.Token);
                if (sendRes.IsFailure)
                {
                    return sendRes.Error;
                }

                var receiveRes = await Channel.ReceiveAsync(cts.Token);
                if (receiveRes.IsFailure)
                {
                    if(cts.IsCancellationRequested)
                    {
                        // With isNeedAnswer false, silence until the timeout counts as success and
                        // yields an empty reply; RequestApply depends on this.
                        if (isNeedAnswer == false)
                        {
                            return Memory<byte>.Empty;
                        }
                        else
                        {
                            return Error.Timeout();
                        }
                    }
                    return receiveRes.Error;
                }

                var chunk = receiveRes.Value;
                Memory<byte> result = Utils.Util_slip_to_data(chunk);
                // When the first chunk already holds a valid answer it is returned at once;
                // otherwise the loop below keeps adding chunks.
                if (CheckAnswer(result.Span))
                {
                    return result;
                }
                chunk.CopyTo(_receiveBuffer.Slice(0, chunk.Length)); // копируем принятый буфер
                int offset = chunk.Length;
                do
                {
                    cts.Token.ThrowIfCancellationRequested();
                    receiveRes = await Channel.ReceiveAsync(cts.Token);
                    if (receiveRes.IsFailure)
                    {
                        if (cts.IsCancellationRequested)
                        {
                            return Error.Timeout();
                        }
                        return receiveRes.Error;
                    }
                    chunk = receiveRes.Value;
                    chunk.CopyTo(_receiveBuffer.Slice(offset, chunk.Length));
                    offset += chunk.Length;
                    // The whole accumulated buffer is decoded again after every chunk, so escape
                    // pairs and frame markers that span chunk boundaries are still decoded
                    // correctly.
                    result = Utils.Util_slip_to_data(_receiveBuffer.Slice(0, offset));

                } while (!CheckAnswer(result.Span));
                return result;

            }
            catch (Exception ex)
            {
                // Any exception becomes a connection error carrying the exception message. This
                // includes the OperationCanceledException thrown by ThrowIfCancellationRequested
                // during multi-chunk reads.
                return Error.ConnectionError(ex.Message);
            }
        }
        private bool CheckAnswer(Span<byte> span)
        {
            // A reply is accepted only if it is longer than three bytes, starts with one of the
            // four command codes this class sends, and its last two bytes match the CRC16 of the
            // rest.
            if(span.Length>3)
            {
                if(span[0]==0x41||span[0]==0x42||span[0]==0x43||span[0]==0x44)
                {
                    return Utils.CheckMessageCRC(span);
                }
            }
            return false;
        }

        public override async Task<Result<DeviceVersion, Error>> RequestVersion(CancellationToken token)
        {
            var buffer = new byte[] { 0x41, 0x80 };
            _logger.Info("Запрос версии");
            var receiveRes = await SendAndReceive(buffer, token);
            if (receiveRes.IsFailure)
            {
                return receiveRes.Error;
            }
            var reply = receiveRes.Value;
            // Bytes 2 to 5 of the decoded reply become the four version parts as decimal text, so
            // a reply 41 80 01 02 00 07 followed by the CRC gives "1", "2", "0", "7".
            var version = new DeviceVersion(reply.Span[2].ToString(), reply.Span[3].ToString(),
                reply.Span[4].ToString(), reply.Span[5].ToString());
            _logger.Info("Версия: " + version.ToString());
            return version;
        }

        public override async Task<Result<bool, Error>> RequestClear(CancellationToken token)
        {
            var buffer = new byte[] {0x44, 0x80};
            _logger.Info("Запрос очистки");
            var receiveRes = await SendAndReceive(buffer, token);
            if (receiveRes.IsFailure)
            {
                return receiveRes.Error;
            }

            // The missed-block list is reset only after the device confirms the clear.
            _missedBlocks.Clear();

            return true;
        }

        public override async Task<Result<int, Error>> RequestInit(CancellationToken token)
        {
            var clearRes = await RequestClear(token);
            if (clearRes.IsFailure)
            {
                return clearRes.Error;
            }
            return 0;
        }

        public override async Task<Result<int, Error>> RequestSendBlock(int block, CancellationToken token)
        {
            // The frame is always _blockSize + 8 bytes: two command bytes, a 4-byte little-endian
            // address and a 2-byte little-endian length. For a short last block the unused tail
            // stays zero and is still sent.
            Memory<byte> buffer = new byte[_blockSize + 8];
            buffer.Span[0] = 0x42;
            buffer.Span[1] = 0x80;
            // Example with 512-byte blocks: block 3 starts at 1536, and with a 1700-byte image
            // length becomes 164, so bytes 2 to 7 are 00 06 00 00 A4 00.
            int adr = _blockSize * block;
            int length = _hexFile.HexBytes.Length - adr;
            if (length > _blockSize)
            {
                length = _blockSize;
            }
            buffer.Span[2] = (byte)adr;
            buffer.Span[3] = (byte)(adr >> 8);
            buffer.Span[4] = (byte)(adr >> 16);
            buffer.Span[5] = (byte)(adr >> 24);
            buffer.Span[6] = (byte)(length);
            buffer.Span[7] = (byte)(length >> 8);
            // On the extra block past the end of the image, length is 0 and only the header is sent.
            _hexFile.HexBytes.Slice(adr, length).CopyTo(buffer.Slice(8, buffer.Length - 8));
            var sendRes = await SendAndReceive(buffer, token, true);
            if (sendRes.IsFailure)
            {
                if(!_missedBlocks.Contains(block))
                {
                    _missedBlocks.Add(block);
                }
                return sendRes.Error;
            }
            if(_missedBlocks.Contains(block))
            {
                _missedBlocks.Remove(block);
            }
            // Set only on success, and set to the block just sent, so resending an earlier block
            // moves it back.
            currentBlock = block;

            return block;
        }

        public override Task<Result<IEnumerable<int>,Error>> RequestMissedBlocks(CancellationToken token)
        {
            _logger.Info("Запрос состояния загруженных данных");
            // ToArray hands out a copy, so later sends do not change the sequence already
            // returned.
            return Task.FromResult(Result.Success<IEnumerable<int>, Error>(_missedBlocks.ToArray()));
        }

        public override Task<Result<uint, Error>> RequestUploadState(CancellationToken token)
        {
            // Reports the start offset of the last acknowledged block, not its end: after block 3
            // with 512-byte blocks this is 1536.
            return  Task.FromResult(Result.Success< uint, Error>((uint)(currentBlock*_blockSize)));
        }

        public override async Task<Result<Boolean, Error>> RequestApply(TimeSpan deferredTime, CancellationToken token)
        {
            var buffer = new byte[8];
            int length = _hexFile.HexBytes.Length;
            int crc = _hexFile.CRC16;
            _logger.Info("Формируем запрос на применение прошивки");
            _logger.Info(string.Format("Размер прошивки {0} CRC {1}", _hexFile.HexBytes.Length, crc));
            buffer[0] = 0x43;
            buffer[1] = 0x80;
            // Apply frame layout: 0x43 0x80, the image CRC16 low byte first, then the image length
            // as four little-endian bytes.
            buffer[2] = (byte)(crc);
            buffer[3] = (byte)(crc >> 8);
            buffer[4] = (byte)(length);
            buffer[5] = (byte)(length >> 8);
            buffer[6] = (byte)(length >> 16);
            buffer[7] = (byte)(length >> 24);
            _logger.Info("Команда на применение отправлена");
            var sendRes = await SendAndReceive(buffer, token,false);
            if (sendRes.IsFailure)
            {
                return sendRes.Error;
            }

            var reply = sendRes.Value;
            // Any reply that passes CheckAnswer is treated as a failed apply; only silence until
            // the timeout counts as success.
            if(reply.IsEmpty == false)
            {
                return Error.DeviceError("Ошибка применения");
            }
            _logger.Info("Успешное применение");

            return true;
        }

    }
}
