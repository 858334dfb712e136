/*
 * Parses a page of per-node records. The base keeps the starting sequence number and count.
 * ParseBytes fills in the node total and a map from each node's hex address to a 16-bit value,
 * which ToString prints.
 */
using System;
using System.Collections.Generic;

namespace GarmeZa.CCO
{
    class Unknow_10F31 : MultiModuleRequest
    {
        public Unknow_10F31(ushort startingSequenceNumber, byte number) : base(startingSequenceNumber, number) { }
        public override byte AFN => 0x10;

        public override ushort DataUnitId => 31;

        public ushort TotalSlaveNodes { get; private set; }
        public byte SlaveNodesInResponse { get; private set; }
        /// <summary>
        /// <c>节点地址和搜表使用的时间</c>
        /// </summary>
        public IDictionary<string, ushort> UnknowInfo { get; private set; } = new Dictionary<string, ushort>();

        public override void ParseBytes(Span<byte> buffer)
        {
            TotalSlaveNodes = BitConverter.ToUInt16(buffer.Slice(0, sizeof(ushort)));
            // Bytes 2–3 are skipped; the count of records in this reply sits at byte 4, and the
            // records begin at byte 5.
            SlaveNodesInResponse = buffer[4];
            var addrBuffer = buffer.Slice(5);

            // Each record is 8 bytes: 6 address bytes, then a 16-bit value. With 2 records they
            // span bytes 5–12 and 13–20. A repeated address, or a second parse on the same
            // instance, makes Dictionary.Add throw.
            for (byte i = 0; i < SlaveNodesInResponse; i++)
            {
                var address = CmdUtils.GetHexString(addrBuffer.Slice(0, 6));
                var time = BitConverter.ToUInt16(addrBuffer.Slice(6, 2));

                UnknowInfo.Add(address, time);
                addrBuffer = addrBuffer.Slice(8);
            }
        }

        public override string ToString()
        {
            var unknowInfo = string.Join(" ", UnknowInfo);
            return string.Format("TotalSlaveNodes: {0}; {1}: {2}", TotalSlaveNodes, nameof(UnknowInfo), unknowInfo);
        }
    }
}
