/*
 * Reads the route running status reply (AFN 0x10, unit 4): two flag bits, the maximum node count
 * and a 2-bit working status.
 */
using System;
using GarmeZa.Enums;

namespace GarmeZa.CCO
{
   public class RouteRunningStatus_10F4 : DataUnit
   {
      public override byte AFN
      {
         get => 0x10;
      }

      public override ushort DataUnitId
      {
         get => 0x0004;
      }

      public bool IsIdle { get; private set; }

      public bool IsNetworkAccessing { get; private set; }

      public ushort MaxSlaveNodes { get; private set; }

      public WorkingStatusWord WorkingStatusWord { get; private set; }

      public override void ParseBytes(Span<byte> buffer)
      {
         // Bit 0 of byte 0 is network access and bit 1 is idle, so 0x03 sets both.
         IsNetworkAccessing = (buffer[0] & 0x1) > 0;
         IsIdle = (buffer[0] & 0x2) > 0;
         MaxSlaveNodes = BitConverter.ToUInt16(buffer.Slice(1, 2));
         // Only the top two bits of byte 7 are kept, so 0xC5 gives 3. Bytes 3 to 6 are not read.
         WorkingStatusWord = (WorkingStatusWord)((buffer[7] >> 6) & 3);
      }

      public override string ToString()
      {
         return $"WSW: {WorkingStatusWord}; MaxSlaveNodes: {MaxSlaveNodes}";
      }
   }
}
