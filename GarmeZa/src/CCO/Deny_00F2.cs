/*
 * Models the deny reply (AFN 0x00, unit 2), which carries one error code.
 */
using System;
using GarmeZa.Enums;

namespace GarmeZa.CCO
{
   public class Deny_00F2 : DataUnit
   {
      public override byte AFN
      {
         get => 0x00;
      }

      public override ushort DataUnitId
      {
         get => 0x0002;
      }

      public ErrorStatusWord Error { get; private set; }

      public override void ParseBytes(Span<byte> buffer)
      {
         // Only the final byte becomes the error, whatever the buffer length.
         Error = (ErrorStatusWord)buffer[buffer.Length - 1];
      }
   }
}
