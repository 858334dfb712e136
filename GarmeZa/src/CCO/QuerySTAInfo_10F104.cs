/*
 * Queries version details (AFN 0x10, unit 104) for a page of nodes. A 3-byte header gives the
 * total count and the number of records in this reply, and every record after it is 15 bytes. When
 * the page starts at sequence 0, the first record describes the CCO and goes into CCOVersion. The
 * remaining records fill NodesInfo, keyed by hex address.
 */
using CeUpgraderCommon;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarmeZa.CCO
{
   public class QuerySTAInfo_10F104 : MultiModuleRequest
   {
      public override byte AFN
      {
         get => 0x10;
      }

      public override ushort DataUnitId
      {
         get => 104;
      }

      public IDictionary<string, VersionSTA> NodesInfo { get; private set; } = new Dictionary<string, VersionSTA>();

      public QuerySTAInfo_10F104(ushort startingSequenceNumber, byte number)
         : base(startingSequenceNumber, number)
      { }

      public ushort TotalSlaveNodes { get; private set; }

      public byte SlaveNodesInResponse { get; private set; }

      public Tuple<string, VersionCCO> CCOVersion { get; private set; }

      public override void ParseBytes(Span<byte> buffer)
      {
         TotalSlaveNodes = BitConverter.ToUInt16(buffer.Slice(0, 2));
         SlaveNodesInResponse = buffer[2];
         buffer = buffer.Slice(3, buffer.Length - 3);

         // The CCO record counts toward SlaveNodesInResponse, so with start 0 and a count of 3 the
         // loop reads two STA records.
         var startIndex = StartingSequenceNumber == 0 ? 1: 0;
         if (StartingSequenceNumber == 0) //on success CCO piece is included
         {
            var nodeeui = CmdUtils.GetHexString(buffer.Slice(0, 6));

            var firmwareVersion = new FirmwareVersion(buffer.Slice(6, 2));

            // The three date bytes are printed as hex pairs and parsed as decimal day, month and
            // year. For example, 15 08 23 becomes day 15, month 8 and year 23 plus YEAR_OFFSET. A
            // byte containing a hex letter makes Convert throw FormatException.
            var dateStr = BitConverter.ToString(buffer.Slice(8, 3).ToArray()).Split('-');
            var dd = Convert.ToInt32(dateStr[0]);
            var mm = Convert.ToInt32(dateStr[1]);
            var yy = Convert.ToInt32(dateStr[2]);
            var verDate = new DateTime(yy + CmdUtils.YEAR_OFFSET, mm, dd);

            var manufacturerCode = buffer.Slice(11, 2).GetReversedString();
            var chipCode = buffer.Slice(13, 2).GetReversedString();
            var CCOVer = new VersionCCO(manufacturerCode, chipCode, verDate, firmwareVersion);
            CCOVersion = new Tuple<string, VersionCCO>(nodeeui, CCOVer);
            buffer = buffer.Slice(15, buffer.Length - 15);
         }

         for (int i = startIndex; i < SlaveNodesInResponse; i++)
         {
            var nodeeui = CmdUtils.GetHexString(buffer.Slice(0, 6));

            var firmwareVersion = new FirmwareVersion(buffer.Slice(6, 2));
            var signature = CmdUtils.GetHexString(buffer.Slice(8, 4));
            var fixedContent = (char)buffer[12];
            // The chip id is read as a number and stored as its decimal text.
            var chipId = BitConverter.ToUInt16(buffer.Slice(13, 2));
            var versionSTA = new VersionSTA(firmwareVersion, signature, fixedContent, chipId.ToString());
            // Add throws if an address repeats, including across calls.
            NodesInfo.Add(nodeeui, versionSTA);

            buffer = buffer.Slice(15, buffer.Length - 15);
         }
      }

      public override string ToString()
      {
         var staInfo = string.Join(" ", NodesInfo);
         return $"TotalSlaveNodes: {TotalSlaveNodes}; CCO: {CCOVersion}; STA: {staInfo}";
      }
   }
}
