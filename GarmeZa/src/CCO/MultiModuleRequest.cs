/*
 * Base class for paged queries that ask for a run of nodes. The request body is a starting
 * sequence number followed by a count.
 */
using CeUpgraderCommon;
using System;
using System.Collections.Generic;

namespace GarmeZa.CCO
{
   public abstract class MultiModuleRequest: DataUnit
   {
      public ushort StartingSequenceNumber { get; }

      public byte Number { get; }

      public MultiModuleRequest(ushort startingSequenceNumber, byte number)
      {
         StartingSequenceNumber = startingSequenceNumber;
         Number = number;
      }

      public override IEnumerable<byte> GetRequestBytes()
      {
         var buffer = new List<byte>();
         // Two bytes hold the start and one byte the count, three bytes in all. For example, start
         // 1 and count 10 give 01 00 0A on a little-endian host.
         buffer.AddRange(BitConverter.GetBytes(StartingSequenceNumber));
         buffer.Add(Number);
         return buffer;
      }
   }
}
