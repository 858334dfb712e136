/*
 * Builds one firmware-file segment request (AFN 0x15, unit 1) and reads back the segment number
 * the module replies with. The caller sets the fields and GetRequestBytes serializes them. The
 * reply is parsed separately into ReceivedSegmentId.
 */
using GarmeZa.Enums;
using CeUpgraderCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GarmeZa.CCO
{
   public class FileTransfer_15F1 : DataUnit
   {
      public override byte AFN
      {
         get => 0x15;
      }

      public override ushort DataUnitId
      {
         get => 0x0001;
      }

      public FileID FileID { get; set; }

      public bool IsLastBlock { get; set; }

      public ushort TotalSegments { get; set; }

      public uint CurrentSegmentId { get; set; }

      public ushort LengthOfSegment { get; set; }

      public ReadOnlyMemory<byte> FileData { get; set; }

      public uint ReceivedSegmentId { get; private set; }

      public override IEnumerable<byte> GetRequestBytes()
      {
         // The layout is file id, last-block flag, a reserved zero, total segments (2 bytes),
         // current segment id (4 bytes), segment length (2 bytes) and then the raw data, so 11
         // header bytes come before the data.
         var buffer = new List<byte>
         {
            (byte)FileID,
            (byte)(IsLastBlock ? 0x1 : 0x0),
            0x0 //reserved
         };
         buffer.AddRange(BitConverter.GetBytes(TotalSegments));
         buffer.AddRange(BitConverter.GetBytes(CurrentSegmentId));
         buffer.AddRange(BitConverter.GetBytes(LengthOfSegment));
         buffer.AddRange(FileData.ToArray());
         return buffer;
      }

      public override void ParseBytes(Span<byte> buffer)
      {
         // Only the first two bytes are read, as a ushort widened to uint.
         ReceivedSegmentId = BitConverter.ToUInt16(buffer);
      }

      public override string ToString()
      {
         return $"Received: {ReceivedSegmentId}";
      }
   }
}
