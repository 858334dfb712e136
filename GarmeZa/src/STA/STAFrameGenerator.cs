/*
 * Builds and checks STA frames for one station address. A frame is head, 6 address bytes in
 * reverse order, head, control field, body length, body, checksum and tail. The body is the
 * command bytes plus MessageBody, each byte shifted by +0x33 unless the command is CKQ.
 * ParseMessage undoes that shift and passes the data to the command's Parse.
 */
using CeUpgraderCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GarmeZa.STA
{
   class STAFrameGenerator
   {
      internal const int STA_ADDRESS_LENGTH = 12;

      private const byte CONVERT_VALUE = 0x33;
      private readonly ILogger _logger;

      private const int HEX_BASE = 16;
      private string _staAddress = string.Empty;

      internal STAFrameGenerator(ILogger logger)
      {
         _logger = logger;
      }

      internal string Address
      {
         get => _staAddress;
         // The setter normalizes through FormatAddress, so once assigned, Address reads back as 12
         // characters.
         set { _staAddress = FormatAddress(value); }
      }

      internal static string FormatAddress(string address)
      {
         StringBuilder sb = new StringBuilder();
         // Short input is left-padded with zeros, so "1234" becomes "000000001234". Longer input
         // keeps only its first 12 characters.
         if (address.Length < STA_ADDRESS_LENGTH)
         {
            for (int padCount = STA_ADDRESS_LENGTH - address.Length, i = 0; i < padCount; i++)
            {
               sb.Append('0');
            }
         }

         sb.Append(address);
         return sb.ToString().Substring(0, STA_ADDRESS_LENGTH);
      }

      internal static IEnumerable<byte> GetByteAddress(string address)
      {
         var data = new List<byte>();

         var addrSpan = address.AsSpan();
         for (int i = 0; i < address.Length; i += 2)
         {
            var pair = addrSpan.Slice(i, 2);
            var highDigit = pair[0];
            var lowDigit = pair[1];
            // Each digit pair is combined as high*16+low, so "12" gives 0x12. An odd length makes
            // Slice throw on the last digit.
            var val = Char.GetNumericValue(highDigit) * HEX_BASE + Char.GetNumericValue(lowDigit);
            data.Add((byte)val);
         }
         // Reversing sends the last pair first, so "000000001234" yields 34 12 00 00 00 00.
         data.Reverse();

         return data;
      }

      private IEnumerable<byte> GetHeader()
      {
         var data = new List<byte> { CmdUtils.HEAD };
         data.AddRange(GetByteAddress(_staAddress));
         data.Add(CmdUtils.HEAD);
         return data;
      }

      private IEnumerable<byte> ConvertBody(IEnumerable<byte> msg)
      {
         foreach (var b in msg)
         {
            // Adds 0x33 with byte wrap-around, so 0xF0 becomes 0x23. DeConvertBody undoes this.
            yield return (byte)(b + CONVERT_VALUE);
         }
      }

      internal static IEnumerable<byte> DeConvertBody(IEnumerable<byte> msg)
      {
         foreach (var b in msg)
         {
            yield return (byte)(b - CONVERT_VALUE);
         }
      }

      internal Memory<byte> CreateMessage(STACmdBase cmdBase)
      {
         var bytes = new List<byte>();
         // Address must be set first. With the empty default the header holds no address bytes,
         // and the fixed offsets in ParseMessage no longer line up.
         bytes.AddRange(GetHeader());
         bytes.Add(cmdBase.ControlField);

         var body = new List<byte>(cmdBase.CommandBytes);
         body.AddRange(cmdBase.MessageBody());
         // Length is the body count as one byte.
         bytes.Add((byte)body.Count());

         // The length is counted before the shift, which keeps the byte count unchanged.
         if (cmdBase.IsCKQ)
         {
            bytes.AddRange(body);
         }
         else
         {
            bytes.AddRange(ConvertBody(body));
         }

         // The checksum covers everything added so far, from the first head byte through the
         // shifted body.
         bytes.Add(CmdUtils.CheckSum(bytes));
         bytes.Add(CmdUtils.TAIL);

         return bytes.ToArray();
      }

      internal bool ParseMessage(STACmdBase cmdBase, IEnumerable<byte> msg)
      {
         if (!cmdBase.IsCKQ)
         {
            // Command bytes sit at offset 10, after the head, 6 address bytes, head, control byte
            // and length byte.
            bool isValid = DeConvertBody(msg.Skip(10).Take(4)).SequenceEqual(cmdBase.CommandBytes);
            if (!isValid)
            {
               return false;
            }
         }

         // Data starts at offset 14, and the last two bytes (checksum and tail) are dropped. CKQ
         // replies skip the command check, but their data is still shifted back by 0x33.
         var dataBytes = msg.Skip(14).SkipLast(2);
         return cmdBase.Parse(DeConvertBody(dataBytes));
      }
   }
}
