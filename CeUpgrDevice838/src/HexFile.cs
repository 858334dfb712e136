/*
 * Holds a firmware image together with its CRC16, computed once at construction with an initial
 * value of 0.
 */
using System;

namespace CeUpgrDevice838
{
    public class HexFile
    {
        public HexFile(ReadOnlyMemory<byte> memory)
        {
            HexBytes = memory;
            CRC16 = Utils.Crc16(HexBytes.Span, 0);
        }

        public ushort CRC16 { get; }
        
        public ReadOnlyMemory<byte> HexBytes { get; }
    }
}
