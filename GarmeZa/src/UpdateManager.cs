/*
 * Splits a firmware image into fixed-size segments and wraps each one in one of two forms: a CCO
 * file-transfer data unit or an STA file-transfer command. The segment count is set once at
 * construction. GetFrame and GetSTAFrame then slice the same image by frame index, and the last
 * frame takes whatever remains.
 */
using CeUpgraderCommon;
using GarmeZa.CCO;
using GarmeZa.Enums;
using System;

namespace GarmeZa
{
   public class UpdateManager
   {
      private readonly ILogger _logger;

      public ReadOnlyMemory<byte> FileData { get; private set; }

      public ushort SegmentSize { get; set; }

      public ushort TotalSegments { get; private set; }

      public uint CurrentSegment { get; private set; }

      public UpdateManager(ReadOnlyMemory<byte> fileData, ushort segmentSize, ILogger logger)
      {
         FileData = fileData;
         SegmentSize = segmentSize;
         _logger = logger;

         // Uses ceiling division, so 1000 bytes with segment size 256 give 3 + 1 = 4 segments. A
         // segment size of 0 throws DivideByZeroException. The count is not recomputed if
         // SegmentSize changes later.
         TotalSegments = (ushort)(FileData.Length / SegmentSize + (FileData.Length % SegmentSize > 0 ? 1 : 0));
      }

      public FileTransfer_15F1 ClearIAP()
      {
         // Only FileID is set, and counts, ids and data keep their defaults. The request body is
         // therefore the 11-byte header alone.
         return new FileTransfer_15F1() { FileID = FileID.ClearIAP };
      }

      private FileID GetFileId(ModuleType type)
      {
         // STA and STABroadcast map to the same file id. Any other module type throws
         // NotSupportedException.
         return type switch
         {
            ModuleType.CCO => FileID.UpgradeCCO,
            ModuleType.STA => FileID.UpgradeSTA,
            ModuleType.STABroadcast => FileID.UpgradeSTA,
            _ => throw new NotSupportedException()
         };
      }

      public FileTransfer_15F1 GetFrame(ushort frameId, ModuleType moduleType)
      {
         ushort segmentLen;
         ReadOnlyMemory<byte> segmentData;
         // With an empty image TotalSegments is 0, so no frame counts as last and slicing frame 0
         // throws.
         var last = frameId == TotalSegments - 1;
         if (last)
         {
            // Continuing the 1000/256 example, frame 3 starts at 768 and carries 232 bytes. A
            // frame index past the last makes Slice throw.
            segmentLen = (ushort)(FileData.Length - frameId * SegmentSize);
            var start = frameId * SegmentSize;
            segmentData = FileData.Slice(start, FileData.Length - start);
         }
         else
         {
            segmentLen = SegmentSize;
            var start = frameId * SegmentSize;
            // The slice length works out to exactly SegmentSize.
            segmentData = FileData.Slice(start, (frameId + 1) * SegmentSize - start);
         }

         var fileId = GetFileId(moduleType);

         return new FileTransfer_15F1
         {
            CurrentSegmentId = frameId,
            FileID = fileId,
            IsLastBlock = last,
            TotalSegments = TotalSegments,
            LengthOfSegment = segmentLen,
            FileData = segmentData
         };
      }

      internal STA.FileTransfer GetSTAFrame(ushort frameId)
      {
         int start;
         ReadOnlyMemory<byte> segmentData;
         if (frameId != TotalSegments - 1)
         {
            start = frameId * SegmentSize;
            segmentData = FileData.Slice(start, (frameId + 1) * SegmentSize - start);
         }
         else
         {
            start = frameId * SegmentSize;
            segmentData = FileData.Slice(start, FileData.Length - start);
         }
         // Uses the same slicing as GetFrame, then hands the slice to the STA command along with
         // the total and this index.
         return new STA.FileTransfer(segmentData, TotalSegments, frameId, _logger);
      }
   }
}
