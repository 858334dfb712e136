using System;

namespace GarmeZa
{
   /// <summary>
   /// Software version as the frames carry it: two BCD bytes, low byte first. The high byte is
   /// Major, the high digit of the low byte Minor and its low digit Patch, so 23 01 reads 1.2.3.
   /// </summary>
   public readonly struct FirmwareVersion
   {
      public FirmwareVersion(Span<byte> bytes)
      {
         Major = (bytes[1] >> 4) * 10 + (bytes[1] & 0x0F);
         Minor = bytes[0] >> 4;
         Patch = (bytes[0] & 0x0F).ToString("X");
      }

      public int Major { get; }

      public int Minor { get; }

      public string Patch { get; }

      public override string ToString()
      {
         return $"{Major}.{Minor}.{Patch}";
      }
   }
}
