/*
 * Start-upgrade command that uses the default 0x11 control and a shifted body. Its reply is
 * accepted only when it carries no data.
 */
using System.Collections.Generic;
using System.Linq;

namespace GarmeZa.STA
{
   class StartTheUpgrade : STACmdBase
   {
      internal override IEnumerable<byte> CommandBytes
      {
         get
         {
            return new byte[] { 0x01, 0x02, 0x54, 0x48 };
         }
      }

      internal override bool Parse(IEnumerable<byte> msg)
      {
         return !msg.Any();
      }
   }
}
