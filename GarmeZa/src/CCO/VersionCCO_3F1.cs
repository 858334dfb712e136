/*
 * Decodes the CCO version reply into a VersionCCO. Bytes 0–8 hold, in order, two reversed two-byte
 * codes, a three-byte production date and a two-byte firmware version. Version stays null until
 * ParseBytes runs, so ParseBytes must be called before ToString.
 */
using System;

namespace GarmeZa.CCO
{
    public class VersionCCO_3F1 : DataUnit
    {
        public VersionCCO Version { get; private set; }

        public override byte AFN => 0x03;

        public override ushort DataUnitId => 1;

        public override void ParseBytes(Span<byte> buffer)
        {
            // The two-byte codes are built by CmdUtils.GetReversedString, so they are taken in
            // reversed byte order.
            var manufacturerCode = CmdUtils.GetReversedString(buffer.Slice(0, 2));
            var chipCode = CmdUtils.GetReversedString(buffer.Slice(2, 2));
            // The date bytes are BCD: each byte is printed as two hex digits and read back as
            // decimal. So 0x15 0x06 0x21 gives day 15, month 6 and year 21, before YEAR_OFFSET is
            // added; a nibble above 9 makes Convert.ToInt32 throw.
            var dateBytes = BitConverter.ToString(buffer.Slice(4, 3).ToArray()).Split('-');
            var day = Convert.ToInt32(dateBytes[0]);
            var month = Convert.ToInt32(dateBytes[1]);
            var year = Convert.ToInt32(dateBytes[2]);
            var productionDate = new DateTime(year + CmdUtils.YEAR_OFFSET, month, day);
            var firmwareVersion = new FirmwareVersion(buffer.Slice(7, 2));

            Version = new VersionCCO(manufacturerCode, chipCode, productionDate, firmwareVersion);
        }

        public override string ToString()
        {
            return Version.ToString();
        }
    }

}
