/*
 * Requests a network rebuild. The request carries no data of its own, it is marked to expect a
 * confirmation, and any reply body is ignored.
 */
using System;

namespace GarmeZa.CCO
{
    public class StartNetworkRebuild_05F18 : DataUnit
    {
        public override byte AFN => 0x05;

        public override ushort DataUnitId => 18;

        public StartNetworkRebuild_05F18()
        {
            IsConfirmable = true;
        }

        public override void ParseBytes(Span<byte> buffer)
        {
        }

        public override string ToString()
        {
            return nameof(StartNetworkRebuild_05F18);
        }
    }
}
