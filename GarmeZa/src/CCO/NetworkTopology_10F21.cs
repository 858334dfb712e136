/*
 * Queries the network topology (AFN 0x10, unit 21) one page at a time. It collects each node's
 * TEI, proxy TEI, role and level, keyed by the node's 6-byte address in hex. The inherited request
 * carries the page start and size. ParseBytes walks fixed 11-byte node records that follow a
 * 5-byte header.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarmeZa.CCO
{
   public class NetworkTopology_10F21 : MultiModuleRequest
   {
      public override byte AFN
      {
         get => 0x10;
      }

      public override ushort DataUnitId
      {
         get => 21;
      }

      /// <summary>
      /// Entries build up across ParseBytes calls, and Dictionary.Add throws if the same address
      /// arrives twice.
      /// </summary>
      public IDictionary<string, NetworkTopologyInfo> NodesInfo { get; private set; } =
              new Dictionary<string, NetworkTopologyInfo>();

      public NetworkTopology_10F21(ushort startingSequenceNumber, byte number)
               : base(startingSequenceNumber, number)
      { }

      public ushort TotalSlaveNodes { get; private set; }

      public byte SlaveNodesInResponse { get; private set; }

      public override void ParseBytes(Span<byte> buffer)
      {
         TotalSlaveNodes = BitConverter.ToUInt16(buffer.Slice(0, 2));
         // Bytes 2 and 3 are not read. The node count is byte 4, and records begin at byte 5.
         SlaveNodesInResponse = buffer[4];
         var remainingBuffer = buffer.Slice(5, buffer.Length - 5);

         for (byte i = 0; i < SlaveNodesInResponse; i++)
         {
            var nodeeui = CmdUtils.GetHexString(remainingBuffer.Slice(0, 6));
            var nodeTEI = BitConverter.ToUInt16(remainingBuffer.Slice(6, 2));
            var proxyTEI = BitConverter.ToUInt16(remainingBuffer.Slice(8, 2));
            // The high nibble is the role and the low nibble the level, so 0x42 gives CCO at level
            // 2. Nibbles with no named member, such as 3, stay as plain numbers.
            var role = (NodeRole)(remainingBuffer[10] >> 4);
            var networkLevel = (byte)(remainingBuffer[10] & 0x0F);
            var info = new NetworkTopologyInfo(nodeTEI, proxyTEI, role, networkLevel);
            NodesInfo.Add(nodeeui, info);

            // Each record is 11 bytes: 6 for the address, 2 for the TEI, 2 for the proxy TEI and 1
            // for role and level. A short buffer makes Slice throw.
            remainingBuffer = remainingBuffer.Slice(11, remainingBuffer.Length - 11);
         }
      }

      public enum NodeRole
      {
         Invalid,
         STA,
         PCO,
         CCO = 4
      }

      public readonly struct NetworkTopologyInfo
      {
         public NetworkTopologyInfo(ushort nodeTEI, ushort proxyNodeTEI, NodeRole role, byte networkLevel)
         {
            NodeTEI = nodeTEI;
            ProxyNodeTEI = proxyNodeTEI;
            Role = role;
            NetworkLevel = networkLevel;
         }
         public ushort NodeTEI { get; }

         public ushort ProxyNodeTEI { get; }

         public NodeRole Role { get; }

         public byte NetworkLevel { get; }

         public override string ToString()
         {
            return $"{Role} {ProxyNodeTEI}:{NodeTEI} | {NetworkLevel}";
         }
      }

      public override string ToString()
      {
         // Joining the dictionary prints each pair as [address, info].
         var info = string.Join(" ", NodesInfo);
         return $"Total slave nodes: {TotalSlaveNodes} {info}";
      }
   }
}
