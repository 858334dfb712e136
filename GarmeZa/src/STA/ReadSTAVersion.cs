/*
 * Version-read command of the CKQ kind with control field 0x01. Its Parse rejects every reply, so
 * ParseMessage always returns false for it.
 */
using System.Collections.Generic;

namespace GarmeZa.STA
{
   class ReadSTAVersion : STACmdBase
   {
      internal override byte ControlField => 0x01;

      internal override bool IsCKQ => true;

      internal override IEnumerable<byte> CommandBytes
      {
         get { return new byte[] { 0x4B, 0x23 }; }
      }

      internal override bool Parse(IEnumerable<byte> msg)
      {
         return false;

      }
   }
}
