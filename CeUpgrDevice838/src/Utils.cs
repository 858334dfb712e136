/*
 * Provides the CRC16 and SLIP framing used by CE838. Crc16 computes the checksum, CheckMessageCRC
 * verifies the trailing CRC of a decoded reply, and the SLIP pair adds and removes 0xC0 frame
 * markers with 0xDB escapes. ByteArrayToString formats bytes as space-separated hex.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace CeUpgrDevice838
{
    class Utils
    {
        #region CRC

        // значение crc по умолчанию при формировании и проверке crc последоватеьности
        internal const ushort MSG_INITIAL_CRC16 = 0xFFFF;
        //Вычисляет crc16 без модуля ccitt00
        public static ushort Crc16(ReadOnlySpan<byte> bytes, ushort initialValue = 0)
        {

            //1) Init: 0000H
            //2) refin: False
            //3) REFOUT: FALSE
            //4) Xorout: 0000H



            //Формируем таблицу
            var crcTable = new ushort[256];

            ushort remainder, value;
            ushort crc = initialValue;
            // Builds an MSB-first lookup table for polynomial 0x8005 on every call; entry n is the
            // remainder left after n, placed in the high byte, is shifted through eight steps.
            for (var dividend = 0; dividend < crcTable.Length; ++dividend)
            {
                remainder = 0;
                value = (ushort)(dividend << 8);
                //b)  стартовый цикл
                for (var bit = 0; bit < 8; ++bit)
                {
                    if (((remainder ^ value) & 0x8000) != 0)
                    {
                        remainder = (ushort)((remainder << 1) ^ 0x8005);
                    }
                    else
                    {
                        remainder <<= 1;
                    }

                    value <<= 1;
                }
                crcTable[dividend] = remainder;
            }

            //Расчитываем crc
            for (int i = 0; i < bytes.Length; i++)
            {
                // Table-driven step: the high byte of crc XOR the next input byte picks an entry,
                // which is XORed with crc shifted left one byte. The ushort cast drops the bits
                // shifted out, and empty input returns initialValue unchanged.
                crc = (ushort)((crc << 8) ^ crcTable[(crc >> 8) ^ (0xff & bytes[i])]);
            }
            return crc;
        }
        #endregion

        #region Check crc-reply
        internal static bool CheckMessageCRC(ReadOnlySpan<byte> buffer)
        {
            Span<byte> crcBytes = stackalloc byte[2];
            int length = buffer.Length;
            int start = length - 2;
            buffer.Slice(start, length - start).CopyTo(crcBytes);
            // After the reverse, ToUInt16 on a little-endian host takes the second-to-last byte as
            // the high byte, so the received CRC is read high byte first. CheckAnswer only passes
            // spans longer than three bytes, so the slices here are always in range.
            crcBytes.Reverse();
            ushort currentCrc = BitConverter.ToUInt16(crcBytes);
            var calcCrc = Crc16(buffer.Slice(0, buffer.Length - 2), MSG_INITIAL_CRC16);
            return (currentCrc == calcCrc);
        }
        #endregion

        public static string ByteArrayToString(byte[] ba)
        {
            // Null or empty input gives an empty string; otherwise {0x41, 0x80} becomes "41 80".
            if ((ba == null) || (ba.Length == 0)) return string.Empty;
            return BitConverter.ToString(ba).Replace("-", " ");
        }



        #region SLIP

        /// <summary>
        /// Формирование пакета для SLIP
        /// </summary>
        internal static byte[] Util_data_to_slip(Memory<byte> buff)
        {
            ArrayList frame = new ArrayList();
            // начало пакета
            frame.Add((byte)0xC0);
            //тело пакета							
            for (int i = 0; i < buff.Length; i++)
            {
                byte value = buff.Span[i];
                // 0xC0 in the data becomes DB DC and 0xDB becomes DB DD, so 0xC0 appears only as
                // the start and end marker.
                if (value == 0xC0)
                {
                    frame.Add((byte)0xDB);
                    frame.Add((byte)0xDC);
                    continue;
                }
                if(value == 0xDB)
                {
                    frame.Add((byte)0xDB);
                    frame.Add((byte)0xDD);
                    continue;
                }
                frame.Add(value);
            }
            //конец пакета
            frame.Add((byte)0xC0);
            return (byte[])frame.ToArray(typeof(byte));
        }

        internal static Memory<byte> Util_slip_to_data(Memory<byte> buffer)
        {
            // Buffers under two bytes cannot hold both markers and are returned as given, without
            // unescaping.
            if (buffer.Length < 2)
            {
                return buffer;
            }
            // Decoding never writes more bytes than it reads, so an output the size of the input
            // is enough.
            Memory<byte> output = new byte[buffer.Length];
            bool escaped = false;
            int j = 0;
            // Markers are stripped only when both the first and the last byte are 0xC0; otherwise
            // the whole buffer is decoded as it stands.
            if(buffer.Span[0] == 0xc0)
            {
                if(buffer.Span[buffer.Span.Length-1]==0xc0)
                {
                    buffer = buffer.Slice(1, buffer.Length - 1 - 1);
                }
            }
            for(int i = 0;i<buffer.Length;i++)
            {
                if (escaped)
                {
                    switch (buffer.Span[i])
                    {
                        case 0xDC:
                            output.Span[j] = 0xC0;
                            break;
                        case 0xDD:
                            output.Span[j] = 0xDB;
                            break;
                        // An unknown escape keeps both bytes, so DB 41 decodes to DB 41.
                        default:
                            output.Span[j++] = 0xDB;
                            output.Span[j] = buffer.Span[i];
                            break;
                    }
                    j++;
                    escaped = false;
                }
                else
                {
                    if(buffer.Span[i] == 0xDB)
                    {
                        escaped = true;
                        continue;
                    }
                    output.Span[j] = buffer.Span[i];
                    j++;
                }
            }
            // A trailing 0xDB with no byte after it is dropped, because the loop ends while
            // escaped is still set.
            return output.Slice(0, j);
        }
        #endregion

    }
}
