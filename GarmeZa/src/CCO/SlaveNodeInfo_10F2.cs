/*
 * Reads one page of the slave-node address list. The constructor hands a starting sequence number
 * and a count to the multi-module base. ParseBytes fills in the total, the count in this reply and
 * a map from each node's 1-based position to its hex address, and ToString prints them.
 */
using System;
using System.Collections.Generic;

namespace GarmeZa.CCO
{
    public class SlaveNodeInfo_10F2 : MultiModuleRequest
    {
        public SlaveNodeInfo_10F2(ushort startingSequenceNumber, byte number) : base(startingSequenceNumber, number) { }
        public override byte AFN => 0x10;

        public override ushort DataUnitId => 0x02;

        public ushort TotalSlaveNodes { get; private set; }
        public byte SlaveNodesInResponse { get; private set; }

        public IDictionary<byte, string> Addresses { get; private set; } = new Dictionary<byte, string>();

        public override void ParseBytes(Span<byte> buffer)
        {
            TotalSlaveNodes = BitConverter.ToUInt16(buffer.Slice(0, sizeof(ushort)));
            SlaveNodesInResponse = buffer[2];
            var addrBuffer = buffer.Slice(3);
            // Entries start at byte 3 and are 8 bytes apart, but only the first 6 bytes of each
            // are read. With 2 nodes, the addresses come from bytes 3–8 and 11–16.
            for (int i = 1; i <= SlaveNodesInResponse; i++)
            {
                var address = CmdUtils.GetHexString(addrBuffer.Slice(0, 6));
                Addresses.Add((byte)i, address);

                addrBuffer = addrBuffer.Slice(8);
            }
        }

        public override string ToString()
        {
            var addresses = string.Join(" ", Addresses);
            return string.Format("Total slave nodes: {0}; Nodes in response: {1} -- {2}",
                TotalSlaveNodes, SlaveNodesInResponse, addresses);
        }
    }
}
