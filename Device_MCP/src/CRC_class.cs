namespace Device_MCP
{
    public class CRC_class
    {
        /// <summary>
        /// CRC-16 кадров MCP: полином 0x8005, старшим битом вперед, без отражения и финального
        /// XOR, начальное значение 0xFFFF; считается по len байтам buf начиная со start.
        /// </summary>
        public static ushort CRC_Crc16(ref byte[] buf, int start, ushort len)
        {
            ushort crc = 0xFFFF;
            for (int i = start; i < start + len; i++)
            {
                crc ^= (ushort)(buf[i] << 8);
                for (int j = 0; j < 8; j++)
                {
                    crc = ((crc & 0x8000) != 0) ? (ushort)((crc << 1) ^ 0x8005) : (ushort)(crc << 1);
                }
            }
            return crc;
        }
    }
}
