/*
 * Fixed stop-upgrade command of the CKQ kind, with control field 0 and an empty body.
 */
using System.Collections.Generic;

namespace GarmeZa.STA
{
   class CKQStopUpgrade : STACmdBase
   {
      internal override IEnumerable<byte> CommandBytes
      {
         get { return new byte[] { 0x43, 0x4B, 0x51, 0x06 }; }
      }

      internal override byte ControlField => 0;


      internal override bool IsCKQ => true;
   }
}
