/*
 * Carries one firmware block to an STA and reads the block number returned in the reply.
 * UpdateManager.GetSTAFrame slices the data. STAFrameGenerator then wraps MessageBody into a frame
 * with the 0x33 shift, because this command is not CKQ.
 */
using CeUpgraderCommon;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarmeZa.STA
{
   class FileTransfer : STACmdBase
   {
      private readonly ReadOnlyMemory<byte> _firmwareBytes;
      private readonly ushort _blockCount;
      private readonly ushort _blockIndex;
      private readonly ILogger _logger;

      internal override byte ControlField => 0x91;

      internal ushort RequestedBlock { get; private set; }

      internal FileTransfer(ReadOnlyMemory<byte> firmwareBytes, ushort blockCount, ushort blockIndex, ILogger logger)
      {
         _firmwareBytes = firmwareBytes;
         _blockCount = blockCount;
         _blockIndex = blockIndex;
         _logger = logger;
      }

      internal override IEnumerable<byte> CommandBytes
      {
         get { return new byte[] { 0x02, 0x02, 0x54, 0x48 }; }
      }

      internal override IEnumerable<byte> MessageBody()
      {
         var data = new List<byte>();
         data.AddRange(BitConverter.GetBytes(_blockCount));
         data.AddRange(BitConverter.GetBytes(_blockIndex));
         // The length byte is a plain cast, so a 300-byte block would be sent with length 44.
         data.Add((byte)_firmwareBytes.Length);
         data.AddRange(_firmwareBytes.ToArray());

         return data;
      }

      internal override bool Parse(IEnumerable<byte> msg)
      {
         // The first two data bytes of the reply give the block number. Fewer than two bytes make
         // ToUInt16 throw, and any reply that parses is accepted.
         var block = BitConverter.ToUInt16(msg.ToArray());
         RequestedBlock = block;
         _logger.Debug($"Received block {block}");
         return true;
      }
   }
}
