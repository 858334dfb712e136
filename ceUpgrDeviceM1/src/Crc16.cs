using System;

namespace ceUpgrDeviceM1
{
    public static class Crc16
    {
        /// <summary>
        /// CRC-16 загрузчика: полином 0x8005, старшим битом вперед, без отражения и финального
        /// XOR, начальное значение 0.
        /// </summary>
        public static ushort BtlCrc16(byte[] data)
        {
            ushort crc = 0;
            foreach (var b in data)
            {
                crc ^= (ushort)(b << 8);
                for (int i = 0; i < 8; i++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x8005) : (ushort)(crc << 1);
            }
            return crc;
        }
    }
}
