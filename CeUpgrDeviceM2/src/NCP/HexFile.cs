/*
 * Splits a firmware image into a 19-byte header (a 2-byte field, CRC-32, size, five product bytes,
 * integrity value), a payload and a trailing 4-byte value, reading multi-byte fields in host byte
 * order. It also reads the first region's start address and length from the payload's first 8
 * bytes, and keeps the caller's block size for NCPInit and NCPFuData.
 */
using System;

namespace CeUpgrDeviceM2.NCP
{
    public class HexFile
    {
        public HexFile(ReadOnlyMemory<byte> hexData, UInt16 blockSize)
        {
            UnknownFirst = BitConverter.ToUInt16(hexData.Span.Slice(0, 2));
            Crc32 = BitConverter.ToUInt32(hexData.Span.Slice(2, 4));
            Size = BitConverter.ToUInt32(hexData.Span.Slice(6, 4));
            ProdId = hexData.Span[10];
            ProdVer = hexData.Span[11];
            ProdVar = hexData.Span[12];
            ProdHard = hexData.Span[13];
            ProdFmt = hexData.Span[14];
            Integr = BitConverter.ToUInt32(hexData.Span.Slice(15, 4));
            // The payload ends before the last 4 bytes; e.g. a 100-byte image gives 77 payload
            // bytes.
            HexBytes = hexData.Slice(19, hexData.Length - 4 - 19);
            UnknownLast = BitConverter.ToUInt32(hexData.Span.Slice(hexData.Span.Length - 4, hexData.Span.Length - (hexData.Span.Length - 4)));
            PartMaxSize = blockSize;
            StartAddress = BitConverter.ToUInt32(HexBytes.Span.Slice(0, 4));
            BlockLength = BitConverter.ToUInt32(HexBytes.Span.Slice(4, 4));
        }

        public UInt16 UnknownFirst { get; }

        public UInt32 Crc32 { get; }

        public UInt32 Size { get; }

        public byte ProdId { get; }

        public byte ProdVer { get; }

        public byte ProdVar { get; }

        public byte ProdHard { get; }

        public byte ProdFmt { get; }

        public UInt32 Integr { get; }

        public ReadOnlyMemory<byte> HexBytes { get; }

        public UInt32 UnknownLast { get; }

        public UInt32 StartAddress { get; }

        public UInt32 BlockLength { get; }

        public UInt16 PartMaxSize { get; }
    }
}
