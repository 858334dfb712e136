/*
 * Models the confirm reply (AFN 0x00, unit 1) and reads a device wait time from it.
 */
using GarmeZa.Enums;
using CeUpgraderCommon;
using System;

namespace GarmeZa.CCO
{
   public class Confirm_00F01: DataUnit
   {
      public override byte AFN
      {
         get => 0x00;
      }

      public override ushort DataUnitId
      {
         get => 0x0001;
      }

      public TimeSpan WaitTime { get; private set; }

      public override void ParseBytes(Span<byte> buffer)
      {
         // Only the last two bytes are read. Trailing 0x3C 0x00 gives 60 seconds on a
         // little-endian host.
         ushort val= BitConverter.ToUInt16(buffer.Slice(buffer.Length-2, 2));
         WaitTime = TimeSpan.FromSeconds(val);
      }
   }
}
