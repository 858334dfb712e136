/*
 * Runs a firmware upgrade over a text protocol in which each command starts with '%', a digit and
 * ':', and ends in CRLF. LoadContainer must run first. It turns the firmware text into a list of
 * binary records: a vectors packet at index 0, then one 256-byte data segment per later index,
 * each record ending in a checksum byte. RequestInit clears the device and sends CRCs of the file
 * and the vectors. RequestSendBlock sends records by index as hex text, RequestMissedBlocks reads
 * a bitmap of received parts, and RequestApply commits. Only the version and missed-block queries
 * read a reply; the other commands send and then wait a fixed delay.
 */
using CeUpgraderCommon;
using CSharpFunctionalExtensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ceUpgrDeviceM1
{
    public class CeUpgrDeviceM1 : IDeviceLib
    {
        /// <summary>
        /// Caps the size of a reply that SendAndReceive reassembles from several chunks. A longer
        /// reply makes the slice throw, which is reported as a connection error.
        /// </summary>
        private const int BUFFER_SIZE = 1024;
        /// <summary>
        /// The same static dictionary is returned to every caller and shared by all instances, so a
        /// change made through one instance is seen by all of them.
        /// </summary>
        private readonly static IDictionary<string, object> _requiredSettings = new Dictionary<string, object> {{"IECAddress", string.Empty }};
        /// <summary>
        /// Decimal address string taken from the IECAddress setting. RequestVersion compares it
        /// with the address in the reply as strings, so "012345" does not match "12345".
        /// </summary>
        private String _currentDeviceAddress = string.Empty;
        /// <summary>
        /// Fixed pause after each block and after the apply command, because neither one waits for
        /// a reply from the device.
        /// </summary>
        private readonly TimeSpan TimeBetweenPackets = TimeSpan.FromSeconds(4);
        private List<byte[]> _hexList;
        private byte[] _hexFileToSend;
        private byte[] _vectorsToSend;
        private byte[] _vec;
        /// <summary>
        /// Matches the data area of a 265-byte record: bytes 8 to 263, between the 8-byte header
        /// and the checksum at 264.
        /// </summary>
        private int oneRecordSize = 256;
        /// <summary>
        /// Counts block sends that succeed, resends included. RequestInit resets it and
        /// RequestUploadState reports it.
        /// </summary>
        private uint mock_uploaded = 0;
        public override CeUpgraderCommon.ProtocolSettings Settings { get; set; } = new ProtocolSettings();

        private string cmdGetVersion = "%6:\r\n";
        private string cmdClear = "%0:\r\n";
        private string cmdApply = "%2:\r\n";
        private string cmdCheckParts = "%7:\r\n";
        private string cmdSendBlockHeader = "%1:";

        private readonly Memory<byte> _receiveBuffer = new byte[BUFFER_SIZE];

        public override string Name => "CE838 M1";
        public CeUpgrDeviceM1(IConnectionLib channel, ILogger logger) : base(channel, logger)
        {
        }
        public override Result<int, Error> LoadContainer(FirmwareContainer container)
        {
            // The firmware bytes are decoded as UTF-8 text before HexFile parses them.
            HexFile hexfile = new HexFile(Encoding.UTF8.GetString(container.FirmwareBytesMemory.Span));
            _hexFileToSend = hexfile.FileToSend();
            // Unused vector bytes keep the 0xFF filler. Bytes 8 to 119 hold the vectors, and byte
            // 120 is then overwritten by the checksum, so at most 112 vector bytes survive.
            _vectorsToSend = new byte[121];
            for (int i = 0; i < _vectorsToSend.Length; i++) 
            {
                _vectorsToSend[i] = 0xFF;
            }
            // Byte 3 onward is the binary payload. RequestSendBlock later drops these three ASCII
            // bytes and writes them again as text.
            var command = Encoding.UTF8.GetBytes(cmdSendBlockHeader);
            _vectorsToSend[0] = command[0];
            _vectorsToSend[1] = command[1];
            _vectorsToSend[2] = command[2];
            _vectorsToSend[3] = 0x00; _vectorsToSend[4] = 0x70;
            _vectorsToSend[5] = 0x00; _vectorsToSend[6] = 0x00;
            _vectorsToSend[7] = 0x01;

            _vec = hexfile.Vectors();
            for (int i = 0; i < _vec.Length; i++) 
            {
                _vectorsToSend[8+i] = _vec[i];
            }

            // Byte 120 is zeroed before summing so that the checksum field does not count toward
            // itself.
            _vectorsToSend[120] = 0x00;
            _vectorsToSend[120] = Chksum(_vectorsToSend.Skip(3).ToArray());

            _hexList  = new List<byte[]>();
            _hexList.Add(_vectorsToSend);

            // Trailing bytes that do not fill a whole 256-byte record make one more, shorter record.
            // Example: 5,500 bytes yields 22 records, the last holding 124 bytes.
            for (int i = 0; i < (_hexFileToSend.Length + oneRecordSize - 1) / oneRecordSize; i++)
            {
                // 3 header characters, 5 field bytes, 256 data bytes and 1 checksum byte make 265.
                // A short final segment leaves its unused data bytes at 0x00, not 0xFF.
                byte[] sendBlock = new byte[265];
                command = Encoding.UTF8.GetBytes(cmdSendBlockHeader);
                sendBlock[0] = command[0];
                sendBlock[1] = command[1];
                sendBlock[2] = command[2];
                sendBlock[3] = 0x01; // BTL_readLdrSegment
                sendBlock[4] = 0x00; // Resrved;
                sendBlock[5] = 0x00; // Resrved;
                // Segment numbers above 255 make byte.Parse throw, so a file can have at most 256
                // segments. Segment i is stored at list index i + 1, because the vectors packet
                // sits at index 0.
                sendBlock[6] = byte.Parse(i.ToString()); // SEG
                sendBlock[7] = 0x00; // Resrved;
                var oneSendData = _hexFileToSend.Skip(oneRecordSize * i).Take(oneRecordSize).ToArray();
                for (int g = 0; g < oneSendData.Length; g++)
                {
                    sendBlock[8 + g] = oneSendData[g];
                }
                sendBlock[264] = 0x00;
                sendBlock[264] = Chksum(sendBlock.Skip(3).ToArray());
                _hexList.Add(sendBlock);
            }

            // The count includes the vectors packet. The 5,500-byte example therefore gives 23
            // records.
            return _hexList.Count;
        }
        public override IDictionary<string, object> RequiredSettings()
        {
            return _requiredSettings;
        }
        public override async Task<Result<bool, Error>> ConnectToDevice(DeviceInfo deviceInfo, CancellationToken token)
        {
            try
            {
                // A missing IECAddress key throws, and the catch logs it and returns an error.
                _currentDeviceAddress = deviceInfo.Settings["IECAddress"].ToString();
                return await Channel.ConnectAsync(deviceInfo, token);
            }
            catch (Exception e)
            {
                return _logger.UnexpectedDeviceError(e);
            }
        }

        private async Task<Result<Memory<byte>, Error>> SendAndReceive(Memory<byte> buffer, CancellationToken token)
        {
            try
            {
                // The timeout covers the whole exchange, send and all receives. The registration
                // also cancels it when the caller's token fires.
                using var cts = new CancellationTokenSource(Settings.Timeout);
                using var registration = token.Register(() => cts.Cancel());
                var sendDone = await Channel.SendAsync(buffer, cts.Token);
                if (sendDone.IsFailure)
                    return sendDone.Error;
                var answer = await Channel.ReceiveAsync(cts.Token);
                if (answer.IsFailure)
                {
                    if (cts.IsCancellationRequested)
                        return Error.Timeout();
                    return answer.Error;
                }
                var readBuffer = answer.Value;
                // A first chunk that is already a complete reply is returned as is. Otherwise the
                // chunks are joined in _receiveBuffer until the combined data starts with '%' and
                // ends in CR or LF.
                if (CheckAnswer(readBuffer.Span))
                    return readBuffer;
                readBuffer.CopyTo(_receiveBuffer.Slice(0,readBuffer.Length));
                var offset = readBuffer.Length;
                do
                {
                    // Cancellation here throws, and the catch below turns it into a connection
                    // error instead of Error.Timeout.
                    cts.Token.ThrowIfCancellationRequested();
                    answer = await Channel.ReceiveAsync(cts.Token);
                    if (answer.IsFailure)
                    {
                        if (cts.IsCancellationRequested)
                            return Error.Timeout();
                        return answer.Error;

                    }
                    readBuffer = answer.Value;
                    readBuffer.CopyTo(_receiveBuffer.Slice(offset, readBuffer.Length));
                    offset += readBuffer.Length;
                } while (!CheckAnswer(_receiveBuffer.Slice(0, offset).Span));
                // The returned memory aliases the shared _receiveBuffer, so calls must not
                // overlap. Callers decode the reply before the next exchange overwrites it.
                return _receiveBuffer.Slice(0, offset);
            }
            catch (Exception e)
            {
                return Error.ConnectionError(e.Message);
            }
        }
        public override async Task<Result<DeviceVersion, Error>> RequestVersion(CancellationToken token)
        {
            try
            {
                var command = Encoding.UTF8.GetBytes(cmdGetVersion);
                var result = await SendAndReceive(command, token);
                if (result.IsFailure)
                    return result.Error;

                DeviceVersion res;
                var reply = result.Value;
                string replyText = Encoding.UTF8.GetString(reply.Span);
                // After NULs are trimmed, characters 3 to 10 hold the version as hex and
                // characters 11 to 26 hold the device address.
                String version = replyText.Trim('\0').Substring(3, 8);
                String DeviceAddress = replyText.Trim('\0').Substring(11, 16);
                DeviceAddress = ReverseString(DeviceAddress); // Делаем перестановку байтов
                // Reversing the string and then swapping each character pair reverses the byte
                // order. For example, "3930000000000000" becomes "0000000000003039", which parses
                // to 12345.
                DeviceAddress = ChangePositions(DeviceAddress);

                DeviceAddress = Convert.ToInt32(DeviceAddress, 16).ToString();
     
                _logger.Debug("Приняли пакет от модуля: " + DeviceAddress);

                if (_currentDeviceAddress != DeviceAddress)
                {    
                    return (Error.DeviceError("Сообщение от другого модуля |" + DeviceAddress +"|"));
                }

                // Each hex pair becomes a decimal component, so "010A0300" gives 1.10.3.
                // Characters 6 and 7 are ignored, and the fourth component is always "0".
                String firstBytes = (Convert.ToInt32(version.Substring(0, 2), 16)).ToString();
                String secondBytes = (Convert.ToInt32(version.Substring(2, 2), 16)).ToString();
                String thirdBytes = (Convert.ToInt32((version.Substring(4, 2)), 16)).ToString();


                version = firstBytes + "." + secondBytes + "." + thirdBytes;
                res = new DeviceVersion(firstBytes, secondBytes, thirdBytes, "0");
                _logger.Info($"Версия " + version);
                return res;
            }
            catch (Exception e)
            {
                return _logger.UnexpectedDeviceError(e);
            }
        }
        public override async Task<Result<bool, Error>> RequestClear(CancellationToken token)
        {
            var command = Encoding.UTF8.GetBytes(cmdClear);
            _logger.Info($"Отправлена команда на очистку");
            // Only sends; no reply is read, and a send exception is not caught here.
            var result = await Channel.SendAsync(command, token);
            if (result.IsFailure)
                return result.Error;

            return true;
        }
        public override async Task<Result<int, Error>> RequestInit(CancellationToken token)
        {
            var result = await RequestClear(token);
            if (result.IsFailure)
                return result.Error;
            // These delays do not take the token, so cancellation only takes effect at the send
            // calls.
            await Task.Delay(5000);

            // Needs LoadContainer to have set _vec and _hexFileToSend.
            UInt16 vectorsCrc = Crc16.BtlCrc16(_vec);
            UInt16 fileCrc = Crc16.BtlCrc16(_hexFileToSend);

            StringBuilder cmd = new StringBuilder();
            // On a little-endian host, reversing puts the high byte first, so 0x1A2B is written as
            // "1A2B". The command carries the file CRC and then the vectors CRC as 8 hex digits.
            foreach (var _byte in BitConverter.GetBytes(fileCrc).Reverse()) 
            {
                cmd.Append(_byte.ToString("X2"));
            }
            foreach (var _byte in BitConverter.GetBytes(vectorsCrc).Reverse())
            {
                cmd.Append(_byte.ToString("X2"));
            }

            var command = String.Format("%4:{0}\r\n", cmd);
            var bytecommand = Encoding.UTF8.GetBytes(command);

            var sendResult = await Channel.SendAsync(bytecommand, token);
            if (sendResult.IsFailure)
                return sendResult.Error;

            await Task.Delay(2000);

            // Starts the upload count again for the new transfer.
            mock_uploaded = 0;

            _logger.Info($"Отправлена контрольная сумма");
            return 0;
        }

        /// <summary>
        /// Expects a non-empty span. An empty chunk throws on reply[0], and a one-byte span throws on
        /// the slice. Only the final byte is tested, although two bytes are sliced.
        /// </summary>
        private bool CheckAnswer(Span<byte> reply)

        {
            if (reply[0] == '%')
            {
                var length = reply.Length;
                var tailStart = length - 2;
                var tail = reply.Slice(tailStart, length - tailStart);
                if (tail[^1] == '\r' || tail[^1] == '\n')
                    return true;
                
            }
            return false;
        }

        public override async Task<Result<IEnumerable<int>, Error>> RequestMissedBlocks(CancellationToken token)
        {
            try
            {
                var command = Encoding.UTF8.GetBytes(cmdCheckParts);
                var result = await SendAndReceive(command, token);
                if (result.IsFailure)
                    return result.Error;


                var answer = result.Value;
               
                var answerString = Encoding.UTF8.GetString(answer.Span);

                // Characters 3 to 10 hold four bitmap bytes as hex.
                var vBits = FromHex(answerString.Substring(3, 8));

                // Each byte is written as binary and then reversed, so bit 0 comes first. Position
                // k of the 32-character string is bit k % 8 of byte k / 8. For example, 0x05 gives
                // "10100000".
                var sb = new StringBuilder(ReverseString(Convert.ToString(vBits[0],2).PadLeft(8, '0')));
                sb.Append(ReverseString(Convert.ToString(vBits[1], 2).PadLeft(8, '0')));
                sb.Append(ReverseString(Convert.ToString(vBits[2], 2).PadLeft(8, '0')));
                sb.Append(ReverseString(Convert.ToString(vBits[3], 2).PadLeft(8, '0')));
                
                _logger.Info($"Состояние {sb} "); 
                var state = new List<int>();
                // Only positions 0 to 20 are checked. Any position whose bit is not set is
                // reported as missed.
                for (int i = 0; i < 21; i++)
                {
                    if ((sb[i] != '1') && !state.Contains(i))
                    {
                        _logger.Info($"Пропущен блок {i}");
                        state.Add(i);
                    }
                }

                // Position 31, bit 7 of the fourth byte, is the vectors check. If it fails, 0 is
                // added once.
                if (sb[sb.Length-1] != '1')
                {
                    _logger.Warning($"     Вектора не прошли проверку");
                    if (!state.Contains(0))
                    {
                        state.Add(0);
                    }
                }

               
                return state;
            }
            catch (Exception e)
            {
                return _logger.UnexpectedDeviceError(e);
            }
        }

        public async override Task<Result<int, Error>> RequestSendBlock(int block, CancellationToken token)
        {
            try
            {
                var command = new StringBuilder(cmdSendBlockHeader);
              
                // Index 0 sends the vectors packet, and index i + 1 sends segment i. An index
                // outside the list throws, and the catch logs it.
                foreach (var _byte in _hexList[block].Skip(3))
                {

                    // Each binary byte becomes two uppercase hex digits, so a 265-byte record is
                    // sent as "%1:", 524 hex characters and CRLF.
                    command.Append(_byte.ToString("X2"));
                }
                command.Append("\r\n");

                var commandBytes = Encoding.UTF8.GetBytes(command.ToString());

                var result = await Channel.SendAsync(commandBytes, token);

                if (result.IsFailure)
                    return result.Error;

                await Task.Delay(TimeBetweenPackets);
                mock_uploaded += 1;
                return block;
            }
            catch (Exception e)
            {
                return _logger.UnexpectedDeviceError(e);
            }
        }
        public override Task<Result<uint, Error>> RequestUploadState(CancellationToken token)
        {
           // Reports the local send counter without asking the device.
           return Task.FromResult(Result.Success<uint, Error>(mock_uploaded));
        }
        /// <summary>
        /// deferredTime is not used. The command is sent at once, and the method returns after the
        /// fixed pause.
        /// </summary>
        public async override Task<Result<bool, Error>> RequestApply(TimeSpan deferredTime, CancellationToken token)
        {
           
            try
            {
                var command = Encoding.UTF8.GetBytes(cmdApply);
                var result = await Channel.SendAsync(command, token);
                if (result.IsFailure)
                    return result.Error;
                await Task.Delay(TimeBetweenPackets);
                _logger.Info($"Отправлена команда на применение");
                return true;
            }
            catch (Exception e)
            {
                return _logger.UnexpectedDeviceError(e);
            }
        }

        public static string ReverseString(string s)
        {
            char[] arr = s.ToCharArray();
            Array.Reverse(arr);
            return new string(arr);
        }

        /// <summary>
        /// Needs an even length, because an odd length reads past the end on the last pair.
        /// </summary>
        private static string ChangePositions(string inString)
        {
            // create a string builder for the output
            var sb = new StringBuilder();
            // loop through the string, two chars at a time
            for (int i = 0; i < inString.Length; i += 2)
            {
                // swap the order of chars
                sb.Append(inString[i + 1]);
                sb.Append(inString[i]);
            }
            // ToString the StringBuilder object
            return sb.ToString();
        }

        private Byte Chksum(Byte[] bytes)
        {
            Byte sum = 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                sum += bytes[i];
            }
            // Two's complement of the 8-bit sum, so the covered bytes plus the checksum add to 0
            // mod 256. For example, a sum of 0x37 gives 0xC9.
            return (Byte)(~sum + 1);
        }

        public static Byte[] FromHex(string hex)
        {
            // A trailing odd character is ignored, and a pair that is not hex makes Convert.ToByte
            // throw.
            var raw = new Byte[hex.Length / 2];
            for (int i = 0; i < raw.Length; i++)
            {
                int value_pos = i * 2;
                raw[i] = Convert.ToByte(hex.Substring(value_pos, 2), 16);
            }
            return raw;
        }
    }
}
