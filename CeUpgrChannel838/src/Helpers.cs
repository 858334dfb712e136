/*
 * Low-level framing helpers: a table-driven CRC-16, SLIP-style escaping with 0xC0 delimiters and
 * 0xDB escapes, and a splitter that cuts one read into frames. DataToG3 escapes and checksums
 * outgoing frames. ParseMessage, CheckAnswer and G3ToData split, unescape and verify incoming
 * ones.
 */
using CSharpFunctionalExtensions;

using System;
using System.Collections;
using System.Collections.Generic;

namespace CeUpgrChannel838
{   
    /// <summary>
    /// CheckAnswer matches NOT_REGISTERED at byte 4 of an 8-byte reply.
    /// </summary>
    enum G3_MESSAGES_ANSWER_CODE
    {
        SUCCESS = 0x00,
        NOT_REGISTERED = 0xAA
    };
    internal class Helpers
    {
        /// <summary>
        /// Gives the reason a frame was not taken; an accepted frame gets Success.
        /// </summary>
        internal enum MessageCodes
        {
            Success = 0,
            EmptyMessage,
            WrongDevice,
            ChannelAccess,
            HashError,
            ServiceMessage,
            NotRegistered
        }

        /// <summary>
        /// Built once from the polynomial below; entry i is the remainder for byte i shifted into
        /// the top of a zeroed register.
        /// </summary>
        private static readonly ushort[] _crc16Table = CreateCRC16Table();
        /// <summary>
        /// Polynomial 0x8005, processed most significant bit first; the register starts at 0xFFFF,
        /// and the final value is neither inverted nor reflected.
        /// </summary>
        private const ushort _poly = 0b1000_0000_0000_0101;
        private const ushort _initialValue = 0b1111_1111_1111_1111;

        private static ushort[] CreateCRC16Table()
        {
            ushort[] crc16Table = new ushort[256];
            {
                ushort reminder;
                ushort dividend;

                for (int i = 0; i < crc16Table.Length; i++)
                {
                    reminder = 0;
                    // The byte sits in the high half so that its bits meet the 0x8000 test one by
                    // one.
                    dividend = (ushort)(i << 8);

                    for (int bit = 0; bit < 8; bit++)
                    {
                        if (((reminder ^ dividend) & 0x8000) != 0)
                            reminder = (ushort)((reminder << 1) ^ _poly);
                        else
                            reminder <<= 1;

                        dividend <<= 1;
                    }

                    crc16Table[i] = reminder;
                }
            }

            return crc16Table;
        }  // CreateCRC16Table

        /// <summary>
        /// Each step feeds the register's high byte, XORed with the next data byte, through the
        /// table and shifts the low byte up; an empty span returns 0xFFFF.
        /// </summary>
        public static ushort Crc16(Span<byte> bytes)
        {
            ushort reminder = _initialValue;
            for (int i = 0; i < bytes.Length; i++)
            {
                reminder = (ushort)((reminder << 8)
                    ^ _crc16Table[(reminder >> 8) ^ (0xFF & bytes[i])]);
            }


            return reminder;
        }

        /// <summary>
        /// A reply ends in the CRC of the bytes before it, high byte first.
        /// </summary>
        internal static bool CheckHash(Span<byte> bytes)
        {
            // Fewer than 2 bytes fails; the CRC covers every byte before the last two.
            return bytes.Length >= 2 && Crc16(bytes[..^2]) == (bytes[^2] << 8 | bytes[^1]);
        }

        /// <summary>
        /// Cuts after each 0xC0 and keeps the delimiter inside the range; bytes after the last 0xC0
        /// form a final range. The very first byte, and the byte right after each cut, are never
        /// tested, so a frame's opening 0xC0 is not read as its end. For example, C0 01 02 C0 C0 03
        /// C0 gives 0..4 and 4..7. An empty span gives no ranges.
        /// </summary>
        internal static List<Range> SplitListByC0(Span<byte> buffer)
        {
            

            var ranges = new List<Range>();
            int start = 0;

            for (int i = 0; i < buffer.Length; i++)
            {
                i++;
                for(;i<buffer.Length;i++)
                {
                    if (buffer[i] == (byte)192)
                    {
                        ranges.Add(new Range(start, i + 1));
                        start = i + 1;
                        break;
                    }
                }
            
                if (i == buffer.Length && start < i)
                {
                    ranges.Add(new Range(start, buffer.Length));
                }
            }

            return ranges;
        }

        internal static byte[] Util_data_to_slip(byte[] buff)
        {

            ArrayList frame = new ArrayList();
            // Each frame gets its own opening and closing 0xC0; e.g. 01 C0 02 becomes C0 01 DB DC
            // 02 C0.
            frame.Add((byte)0xC0);
            for (var i = 0; i < buff.Length; i++)
            {
                var res = buff[i]; //don't mess with vars.
                switch (res)
                {
                    case 0xC0:
                        frame.Add((byte)0xDB);
                        frame.Add((byte)0xDC);
                        break;
                    case 0xDB:
                        frame.Add((byte)0xDB);
                        frame.Add((byte)0xDD);
                        break;
                    default:
                        frame.Add(buff[i]);
                        break;
                }
            }
            frame.Add((byte)0xC0);
            return (byte[])frame.ToArray(typeof(byte));
        }

        /// <summary>
        /// Reverses Util_data_to_slip. It reads buffer[0], so an empty span throws, and the outer
        /// 0xC0 pair is stripped only when both ends hold one.
        /// </summary>
        internal static Span<byte> Util_slip_to_data(Span<byte> buffer)
        {
            // Unescaping never lengthens the data, so the input length is enough.
            var output = new byte[buffer.Length];
            int outpos = 0;
            bool replace = false;

            
            if (buffer[0] == 0xC0 && buffer[buffer.Length - 1] == 0xC0)
            {
                buffer = buffer[1..^1];
            }

            for (int i = 0; i < buffer.Length; i++)
            {
                if (replace)
                {
                    switch (buffer[i])
                    {
                        case 0xDC:
                            output[outpos] = 0xC0;
                            break;
                        case 0xDD:
                            output[outpos] = 0xDB;
                            break;
                        default:
                            //bad formating.. assuming just add 0xDB and itself. 
                            output[outpos++] = 0xDB;
                            output[outpos] = buffer[i];
                            break;
                    }
                    outpos++;
                    replace = false;
                }
                else
                {
                    if (buffer[i] == 0xDB)
                    {
                        // A 0xDB at the very end is dropped, because no byte follows to complete
                        // it.
                        replace = true;
                    }
                    else
                    {
                        output[outpos] = buffer[i];
                        outpos++;
                    }
                }
            }

            // The span covers a new array, not the caller's buffer.
            return output.AsSpan()[..outpos];
        }

    }
}
