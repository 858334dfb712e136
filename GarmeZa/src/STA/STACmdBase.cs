/*
 * Sets the default shape of an STA command: control 0x11, a body shifted by 0x33 when framed, no
 * extra body, and every reply accepted. Subclasses override only what differs.
 */
using System.Collections.Generic;
using System.Linq;

namespace GarmeZa.STA
{
   abstract class STACmdBase
   {
      internal virtual byte ControlField { get; } = 0x11;

      internal virtual bool IsCKQ { get { return false; } }

      internal abstract IEnumerable<byte> CommandBytes { get; }

      internal virtual IEnumerable<byte> MessageBody()
      {
         return Enumerable.Empty<byte>();
      }

      internal virtual bool Parse(IEnumerable<byte> msg)
      {
         return true;
      }
   }
}
