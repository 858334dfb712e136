/*
 * Reads the node count reply (AFN 0x10, unit 1): the current number of slave nodes and the maximum
 * allowed.
 */
using CeUpgraderCommon;
using System;

namespace GarmeZa.CCO
{
   public class NumberOfSlaveNodes_10F1 : DataUnit
   {
      public override byte AFN
      {
         get => 0x10;
      }

      public override ushort DataUnitId
      {
         get => 0x0001;
      }

      public ushort SlaveNodes { get; private set; }

      public ushort MaxSlaveNodes { get; private set; }

      public override void ParseBytes(Span<byte> buffer)
      {
         // Bytes 0-1 hold the current count and bytes 2-3 the maximum. Any bytes after that are
         // ignored.
         SlaveNodes = BitConverter.ToUInt16(buffer.Slice(0, 2));
         MaxSlaveNodes = BitConverter.ToUInt16(buffer.Slice(2, 2));
      }

      public override string ToString()
      {
         return $"Slave nodes: {SlaveNodes}; Max slave nodes: {MaxSlaveNodes}";
      }
   }
}
