/*
 * Byte-level helpers for the protocol: SLIP framing with 0xC0 delimiters and 0xDB escapes, hex
 * text for ToString output, and little-endian packing of integers into an ArrayList and unpacking
 * from a byte array at an offset.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;

namespace CeUpgrDeviceM2
{
    class Utils
    {
        /// <summary>
        /// Reverses Util_data_to_slip: DB DC becomes C0 and DB DD becomes DB, and a leading and
        /// trailing C0 are removed only when both are present.
        /// </summary>
        public static byte[] Util_slip_to_data(IEnumerable<byte> answer)
        {
            // Empty input also throws, since Any finds no nonzero byte.
            if (!answer.Any(b => b != 0))
                throw new ArgumentException("zeros message");
            var buff = new List<byte>();
            var escapeFlag = false;
            foreach (var ch in answer)
            {
                if (escapeFlag)
                {
                    // An escape followed by DB keeps both bytes, and one followed by any other
                    // unlisted byte drops both.
                    switch (ch)
                    {
                        case 220:
                            buff.Add(0xC0);
                            break;
                        case 221:
                            buff.Add(0xDB);
                            break;
                        case 219:
                            buff.Add(0xDB);
                            buff.Add(ch);
                            break;
                    }
                    escapeFlag = false;
                }
                else
                {
                    if (ch == 0xDB) escapeFlag = true;
                    else
                        buff.Add(ch);
                }
            }
            // Only the first and last decoded bytes are checked; e.g. C0 01 DB DC 02 C0 decodes to
            // 01 C0 02.
            if (buff[0] == 0xC0 && buff[buff.Count - 1] == 0xC0)
                return buff.Skip(1).SkipLast(1).ToArray();

            return buff.ToArray();
        }

        /// <summary>
        /// Frames data between two C0 bytes, escaping C0 as DB DC and DB as DB DD so no delimiter
        /// appears inside; e.g. 01 C0 02 becomes C0 01 DB DC 02 C0.
        /// </summary>
        public static byte[] Util_data_to_slip(byte[] buff)
        {
            ArrayList cont = new ArrayList();
            cont.Add((byte)0xC0);
            for (int i = 0; i < buff.Length; i++)
            {
                byte b = buff[i];
                if (b == 0xC0)
                {
                    cont.Add((byte)0xDB);
                    cont.Add((byte)0xDC);
                }
                else if (b == 0xDB)
                {
                    cont.Add((byte)0xDB);
                    cont.Add((byte)0xDD);
                }
                else
                    cont.Add(b);
            }
            cont.Add((byte)0xC0);
            return (byte[])cont.ToArray(typeof(byte));
        }

        /// <summary>
        /// Gives uppercase hex bytes separated by spaces, e.g. 0A FF; null or empty input gives an
        /// empty string.
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            if (ba == null || ba.Length == 0)
                return String.Empty;
            return BitConverter.ToString(ba).Replace("-", " ");
        }

        /// <summary>
        /// Each pack overload appends its value least significant byte first, writing only the
        /// bytes of its own width.
        /// </summary>
        public static void pack(ArrayList buff, Byte i8)
        {
            buff.Add(i8);
        }

        public static void pack(ArrayList buff, Int16 i16)
        {
            buff.Add((byte)((i16) & 0xFF));
            buff.Add((byte)((i16 >> 8) & 0xFF));
        }

        public static void pack(ArrayList buff, UInt16 i16)
        {
            buff.Add((byte)((i16) & 0xFF));
            buff.Add((byte)((i16 >> 8) & 0xFF));
        }

        /// <summary>
        /// For signed values the shift carries the sign, but the mask keeps 8 bits, so Int32 -1
        /// packs as FF FF FF FF.
        /// </summary>
        public static void pack(ArrayList buff, Int32 i32)
        {
            buff.Add((byte)((i32) & 0xFF));
            buff.Add((byte)((i32 >> 8) & 0xFF));
            buff.Add((byte)((i32 >> 16) & 0xFF));
            buff.Add((byte)((i32 >> 24) & 0xFF));
        }

        public static void pack(ArrayList buff, UInt32 i32)
        {
            buff.Add((byte)((i32) & 0xFF));
            buff.Add((byte)((i32 >> 8) & 0xFF));
            buff.Add((byte)((i32 >> 16) & 0xFF));
            buff.Add((byte)((i32 >> 24) & 0xFF));
        }

        public static void pack(ArrayList buff, UInt64 i64)
        {
            buff.Add((byte)((i64) & 0xFF));
            buff.Add((byte)((i64 >> 8) & 0xFF));
            buff.Add((byte)((i64 >> 16) & 0xFF));
            buff.Add((byte)((i64 >> 24) & 0xFF));
            buff.Add((byte)((i64 >> 32) & 0xFF));
            buff.Add((byte)((i64 >> 40) & 0xFF));
            buff.Add((byte)((i64 >> 48) & 0xFF));
            buff.Add((byte)((i64 >> 56) & 0xFF));
        }

        public static byte unPack8(byte[] buff, int offset)
        {
            return buff[offset];
        }

        /// <summary>
        /// Reads two bytes little-endian and reinterprets them as signed, so FF FF gives -1.
        /// </summary>
        public static Int16 unPack16(byte[] buff, int offset)
        {
            return (Int16)((UInt32)buff[offset + 0] |
                ((UInt32)buff[offset + 1] << 8));
        }

        public static UInt16 unPack16u(byte[] buff, int offset)
        {
            return (UInt16)((UInt32)buff[offset + 0] |
                ((UInt32)buff[offset + 1] << 8));
        }

        public static Int32 unPack32(byte[] buff, int offset)
        {
            return (Int32)((UInt32)buff[offset + 0] |
                ((UInt32)buff[offset + 1] << 8) |
                ((UInt32)buff[offset + 2] << 16) |
                ((UInt32)buff[offset + 3] << 24));
        }

        /// <summary>
        /// Inverse of the UInt32 pack; bytes offset to offset+3 must exist or indexing throws.
        /// </summary>
        public static UInt32 unPack32u(byte[] buff, int offset)
        {
            return ((UInt32)buff[offset + 0] |
                ((UInt32)buff[offset + 1] << 8) |
                ((UInt32)buff[offset + 2] << 16) |
                ((UInt32)buff[offset + 3] << 24));
        }

        /// <summary>
        /// The value is assembled as unsigned and then cast, so the top bit of byte 7 becomes the
        /// sign.
        /// </summary>
        public static Int64 unPack64(byte[] buff, int offset)
        {
            return (Int64)((UInt64)buff[offset + 0] |
                ((UInt64)buff[offset + 1] << 8) |
                ((UInt64)buff[offset + 2] << 16) |
                ((UInt64)buff[offset + 3] << 24) |
                ((UInt64)buff[offset + 4] << 32) |
                ((UInt64)buff[offset + 5] << 40) |
                ((UInt64)buff[offset + 6] << 48) |
                ((UInt64)buff[offset + 7] << 56));
        }
    }
}
