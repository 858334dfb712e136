/*
 * Parses the master node address reply (AFN 0x03, unit 4) into a hex string.
 */
using CeUpgraderCommon;
using System;


namespace GarmeZa.CCO
{
   public class MasterNodeAddress_03F4 : DataUnit
   {
      public override byte AFN
      {
         get => 0x03;
      }

      public override ushort DataUnitId
      {
         get => 0x0004;
      }

      public string Address { get; private set; } = String.Empty;

      public override void ParseBytes(Span<byte> buffer)
      {
         //reverse address
         buffer.Reverse();
         // Span.Reverse works in place, so the caller's buffer stays byte-reversed after this
         // call.
         Address = buffer.ToHexString();
      }

      public override string ToString()
      {
         return "Master node address: " + Address;
      }
   }
}
