// Stand-in for the metering device flashed by the "CE838 Coordinator" plug-in (008): SLIP frames,
// payload + CRC-16 (start 0xFFFF, low byte first in requests, high byte first in replies).
// 41 version, 44 clear, 42 block (address, length, data) kept by address, 43 apply: the image's
// CRC-16 (start 0) and length are checked against the blocks held; a good apply is not answered
// and the device then reports VersionAfterUpdate (the raw image carries no version).
using System;
using System.Linq;

namespace DeviceStandIn
{
	public class CoordinatorDevice : StandInDevice
	{
		protected override int DeviceFrameLength(ReadOnlySpan<byte> buffer) => SlipFrameLength(buffer);

		protected override byte[] Reply(byte[] request)
		{
			var p = Unslip(request);
			if (p.Length < 4 || Crc16(p.AsSpan(0, p.Length - 2), 0xFFFF) != (p[^2] | p[^1] << 8))
				return null;
			switch (p[0])
			{
				case 0x41:
					return Answer(new byte[] { 0x41, 0x00 }.Concat(VersionBytes()).ToArray());
				case 0x44:
					Blocks.Clear();
					return Answer(0x44, 0x00);
				case 0x42:
					int address = BitConverter.ToInt32(p, 2);
					// data is zero padded to the block size
					if (Drop(address / (p.Length - 10)))
						return null;
					Blocks[address] = p[8..(8 + BitConverter.ToUInt16(p, 6))];
					return Answer(0x42, 0x00);
				case 0x43:
					var image = Image;
					int length = BitConverter.ToInt32(p, 4);
					if (image.Length < length || Crc16(image.AsSpan(0, length), 0) != BitConverter.ToUInt16(p, 2))
						return Answer(0x43, 0x01);
					Version = VersionAfterUpdate;
					return null;
			}
			return null;
		}

		private static byte[] Answer(params byte[] payload)
		{
			var crc = Crc16(payload, 0xFFFF);
			return Slip(payload.Append((byte)(crc >> 8)).Append((byte)crc));
		}
	}
}
