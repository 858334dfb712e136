/*
 * Builds the command that adds STA addresses to a whitelist. It is sent without the byte shift and
 * with control field 0.
 */
using System.Collections.Generic;

namespace GarmeZa.STA
{
   class CKQAddWhitelist : STACmdBase
   {
      internal override IEnumerable<byte> CommandBytes
      {
         get { return new byte[] { 0x43, 0x4B, 0x51, 0x09 }; }
      }

      internal override bool IsCKQ => true;

      internal override byte ControlField => 0;

      private readonly List<IEnumerable<byte>> _STAAddresses = new List<IEnumerable<byte>>();

      public CKQAddWhitelist(IEnumerable<string> addresses)
      {
         // Each address is padded or cut to 12 characters and turned into 6 reversed bytes, the
         // same way the frame header does it.
         foreach (var address in addresses)
         {
            _STAAddresses.Add(STAFrameGenerator.GetByteAddress(STAFrameGenerator.FormatAddress(address)));
         }
      }

      internal override IEnumerable<byte> MessageBody()
      {
         // One count byte comes before the addresses. Convert.ToByte throws OverflowException past
         // 255 entries.
         var data = new List<byte> { System.Convert.ToByte(_STAAddresses.Count) };
         foreach (var address in _STAAddresses)
         {
            data.AddRange(address);
         }
         return data;
      }
   }
}
