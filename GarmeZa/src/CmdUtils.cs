/*
 * Converts between numeric data-unit ids and a two-byte group and bit-flag form, sums bytes into a
 * checksum, cuts user data out of a frame and renders spans as text or hex. The helpers that
 * reverse a span do it in place, so the caller's buffer stays reversed.
 */
using System;
using System.Text;
using CeUpgraderCommon;

namespace GarmeZa
{
    public static class CmdUtils
    {
        public const byte HEAD = 0x68;

        public const byte TAIL = 0x16;

        public const byte CONTROL_FIELD_SEND = 0x43;

        public const byte CONTROL_FIELD_RECEIVE = 0x83;

        public const int YEAR_OFFSET = 2000;

        private const byte GroupSize = 8;

        /// <summary>
        /// The group goes in the high byte and one flag bit in the low byte. For example, id 10
        /// gives group 1 with bit 1 set, which is 0x0102, and 16 falls back to group 1 with bit 7,
        /// which is 0x0180.
        /// </summary>
        public static ushort GetDataUnitId(ushort id)
        {
            if (id == 1) return 1;

            int group = id / GroupSize;
            int value = 1;
            int mod = id % GroupSize;
            if (mod > 0)
            {
                value <<= mod - 1;
            }
            else
            {
                group--;
                value = 0x80;
            }
            return (ushort)((group << 8) | value);
        }

        /// <summary>
        /// This reverses buff in place, so the second byte is read as the group and the first as
        /// flags. The id is the position of the highest set bit, so the bytes 0x80, 0x01 give 1*8+8
        /// = 16.
        /// </summary>
        public static ushort GetDataUnitIdFromMsg(Span<byte> buff)
        {
            buff.Reverse();

            var group = buff[0];
            var bits = buff[1];

            int id = 0;
            while (bits > 0)
            {
                bits >>= 1;
                id++;
            }

            return (ushort)(group * GroupSize + id);
        }
        public static ushort GetDataUnitIdFromMsg(ushort dataUnitId)
        {
            var group = dataUnitId >> 8;
            var bits = dataUnitId & 0xFF;

            int id = 0;
            while (bits > 0)
            {
                bits >>= 1;
                id++;
            }

            return (ushort)(group * GroupSize + id);
        }
        /// <summary>
        /// The additions wrap at byte size, so the result is the sum modulo 256, and an empty span
        /// gives 0.
        /// </summary>
        public static byte CheckSum(Span<byte> userData)
        {
            byte checkResult = 0;
            for (int i = 0; i < userData.Length; i++)
            {
                checkResult += userData[i];
            }

            return checkResult;
        }
        public static byte CheckSum(System.Collections.Generic.IEnumerable<byte> userData)
        {
            byte checkResult = 0;
            foreach (var item in userData)
            {
                checkResult += item;
            }

            return checkResult;
        }

        public static Span<byte> GetUserDataBytes(Span<byte> buffer)
        {
            // This drops four leading and two trailing bytes and returns a view over the same
            // memory. A buffer shorter than six bytes makes Slice throw.
            return buffer.Slice(4, buffer.Length - 2 - 4);
        }

        public static string GetReversedString(this Span<byte> buffer, Encoding encoding=null)
        {
            buffer.Reverse();

            encoding ??= Encoding.ASCII;
            return encoding.GetString(buffer);
        }

        public static string GetHexString(Span<byte> buffer)
        {
            buffer.Reverse();
            return ToHexString(buffer);
        }

        public static string ToHexString(this Span<byte> buffer)
        {
            var builder = new StringBuilder();
            for (int i = 0; i < buffer.Length; i++)
            {
                builder.Append(buffer[i].ToString("X2"));
            }
            return builder.ToString();
        }

        /// <summary>
        /// This copies the bytes to the front of a new zeroed array, so {1,2} becomes 01 02 00 00
        /// 00 00 00 00. Input longer than length makes CopyTo throw.
        /// </summary>
        public static Span<byte> FillZeros(Span<byte> bytes, int length=8)
        {
            var newBuff = new byte[length].AsSpan();

            bytes.CopyTo(newBuff);

            return newBuff;
        }

        public static DeviceVersion ToDeviceVersion(this FirmwareVersion firmwareVersion)
        {
            return new DeviceVersion(
                       firmwareVersion.Major.ToString(),
                       firmwareVersion.Minor.ToString(),
                       firmwareVersion.Patch,
                       "0");
        }
    }
}
