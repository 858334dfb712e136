/*
 * Decides which frames from one socket read count as the reply being waited for. ParseMessage cuts
 * the read into frames with SplitListByC0 and passes each one to CheckAnswer. CheckAnswer
 * unescapes the frame, checks its CRC, checks the sender's address on NCP replies, sets aside the
 * channel-access notice and judges the rest by the first byte.
 */
using CSharpFunctionalExtensions;

using CeUpgraderCommon;

using System;
using System.Linq;

namespace CeUpgrChannel838
{
    public partial class CE838Coordinator
    {
        /// <summary>
        /// Splits what one read brought at each closing 0xC0 and returns the first frame, still
        /// escaped, that CheckAnswer accepts; otherwise the last frame's code.
        /// </summary>
        private Result<Memory<byte>, Helpers.MessageCodes> ParseMessage(byte[] buffer)
        {
            // An empty read yields no frames and so returns EmptyMessage; otherwise the code of
            // the last rejected frame is returned.
            var code = Helpers.MessageCodes.EmptyMessage;
            foreach (var range in Helpers.SplitListByC0(buffer))
            {
                var answer = CheckAnswer(buffer.AsSpan(range));
                if (answer.Accepted)
                    return buffer.AsMemory(range);
                code = answer.ErrorCode;
            }
            return code;
        }

        /// <summary>
        /// Classifies a raw framed reply; Accepted true means the reply is taken.
        /// </summary>
        private (
            bool Accepted, 
            Helpers.MessageCodes ErrorCode ) CheckAnswer(Span<byte> rawMessage)
        {

            // Such as a lone 0xC0, or two bytes with nothing between their delimiters.
            if (rawMessage.Length <= 2)
                return (false, Helpers.MessageCodes.HashError);

            var message = Helpers.Util_slip_to_data(rawMessage);

            // A frame holding only an escape byte, e.g. C0 DB C0, unescapes to nothing.
            if(message.Length < 1)
                return (false, Helpers.MessageCodes.ServiceMessage);

            if (!Helpers.CheckHash(message))
                return (false, Helpers.MessageCodes.HashError);

            // Only NCP replies are checked for the sender; bytes 4 to 11 hold its address, most
            // significant byte first.
            if (message.Length > 12 && message[0] == (int)DeviceType.NCP)
            {
                string addr = string.Empty;

                Span<byte> address = stackalloc byte[8];

                message.Slice(4, 8).CopyTo(address);

                // Reversing lets BitConverter on a little-endian host read the big-endian wire
                // order; e.g. 00 00 00 00 00 00 30 39 gives "12345".
                address.Reverse();

                addr = BitConverter.ToUInt64(address).ToString();

                if (!string.Equals(addr, _currentDeviceAddress, StringComparison.InvariantCultureIgnoreCase))
                {
                    _logger.Warning($"Пришел ответ от другого модуля ({addr}). Ожидаем от {_currentDeviceAddress}");
                    return (false, Helpers.MessageCodes.WrongDevice);
                }                                    
            }
            
            // An 8-byte message of type 0, with byte 3 equal to 0x80 and zeros at bytes 4 and 5,
            // is a channel-access notice rather than a reply; its last two bytes are the CRC.
            if(message.Length == 8 
               && message[0] == 0 
               && message[3] == 128
               && message[4] == 0
               && message[5] == 0 )
                return (false, Helpers.MessageCodes.ChannelAccess);

            if (message.Length == 8 
                && message[0] == 0 
                && message[1] == 0 && message[2] == 0 && message[3] == 128
                && message[4] == (int)G3_MESSAGES_ANSWER_CODE.NOT_REGISTERED && message[5] == 0)
            {
                _logger.Error($"{_currentDeviceAddress} Устройство не зарегистрировано в координаторе");
                // Taken as the reply, so the waiter wakes instead of waiting on.
                return (true, Helpers.MessageCodes.NotRegistered);
            }    



            // Meter's value is 0, so every message that reaches this point and starts with 0 is
            // accepted.
            if (message[0] == (int)DeviceType.M1
                || message[0] == (int)DeviceType.Coordinator
                // the coordinator answers its block, apply and clear commands (0x42-0x44) with their own code
                || _settings.WorkWith == DeviceType.Coordinator && message[0] >= 0x42 && message[0] <= 0x44
                || message[0] == (int)DeviceType.NCP
                || message[0] == (int)DeviceType.Meter)
                return (true, Helpers.MessageCodes.Success);

            // Any other first byte, such as 0x42 to 0x44 outside coordinator mode, marks a service
            // message that is skipped.
            if (message.Length > 0
                && message[0] != 0
                && message[0] != (int)DeviceType.M1
                && message[0] != (int)DeviceType.NCP
                && message[0] != (int)DeviceType.Meter)
                return (false, Helpers.MessageCodes.ServiceMessage);

            return (true, Helpers.MessageCodes.Success);
        }
    }
}
