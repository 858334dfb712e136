/*
 * Starts slave-node registration for a given duration; the command expects a confirmation and
 * reads nothing from its reply.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GarmeZa.CCO
{
    class StartRegistration_11F5 : DataUnit
    {
        public override byte AFN => 17;

        public override ushort DataUnitId => 5;

        public ushort Duration { get; }

        public StartRegistration_11F5(ushort duration)
        {
            Duration = duration;
            IsConfirmable = true;
        }

        /// <summary>
        /// Builds a 10-byte body: 6 zero bytes, then Duration in the machine's byte order, then 2
        /// zero bytes. For example, a duration of 300 on a little-endian machine gives 0x2C 0x01 at
        /// offsets 6–7.
        /// </summary>
        public override IEnumerable<byte> GetRequestBytes()
        {
            var bytes = new List<byte>();
            bytes.AddRange(new byte[6]);
            bytes.AddRange(BitConverter.GetBytes(Duration));
            bytes.AddRange(new byte[2]);
            return bytes;
        }

        public override void ParseBytes(Span<byte> buffer)
        {
        }
    }
}
