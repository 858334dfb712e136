// Stand-in for the metering device flashed by the "CE838 M1" plug-in (010): ASCII requests "%n:..."
// ending in CRLF. %6 version (+ 8-byte address, little-endian hex), %0 clear, %4 image and vector
// CRC-16 (start 0), %1 block (hex, byte sum zero; 01 .. SEG .. = record SEG, kept as block SEG+1,
// otherwise the 112-byte vector block, block 0), %7 map of blocks held (bit p = block p, bit 31 =
// vectors held with the right CRC; positions above the highest block held count as held, the
// device knows no image length), %2 apply: both CRCs are checked against the blocks held, and on
// success the device reports VersionAfterUpdate (Intel HEX carries no version). Only %6 and %7
// are answered.
using System;
using System.Linq;
using System.Text;

namespace DeviceStandIn
{
	public class M1Device : StandInDevice
	{
		private ushort _imageCrc;
		private ushort _vectorsCrc;

		protected override int DeviceFrameLength(ReadOnlySpan<byte> buffer) => buffer.IndexOf((byte)'\n') + 1;

		protected override byte[] Reply(byte[] request)
		{
			var text = Encoding.ASCII.GetString(request).Trim();
			int at = text.IndexOf('%');
			if (at < 0 || text.Length < at + 3)
				return null;
			var args = text[(at + 3)..];
			switch (text[at + 1])
			{
				case '6':
					return Encoding.ASCII.GetBytes("%6:" + Convert.ToHexString(VersionBytes())
						+ Convert.ToHexString(BitConverter.GetBytes(Address)) + "\r\n");
				case '0':
					Blocks.Clear();
					break;
				case '4':
					_imageCrc = Convert.ToUInt16(args[..4], 16);
					_vectorsCrc = Convert.ToUInt16(args[4..8], 16);
					break;
				case '1':
					var block = Convert.FromHexString(args);
					if (block.Sum(b => b) % 256 != 0)
						break;
					int number = block[0] == 0x01 ? block[3] + 1 : 0;
					if (!Drop(number))
						Blocks[number] = block[5..^1];
					break;
				case '7':
					uint map = VectorsGood() ? 0x80000000 : 0;
					int last = Blocks.Count == 0 ? 0 : Blocks.Keys.Max();
					for (int p = 0; p < 31; p++)
						if (Blocks.ContainsKey(p) || p > last)
							map |= 1u << p;
					return Encoding.ASCII.GetBytes("%7:" + Convert.ToHexString(BitConverter.GetBytes(map)) + "\r\n");
				case '2':
					if (VectorsGood() && Crc16(Blocks.Where(b => b.Key > 0).SelectMany(b => b.Value).ToArray(), 0) == _imageCrc)
						Version = VersionAfterUpdate;
					break;
			}
			return null;
		}

		private bool VectorsGood() => Blocks.TryGetValue(0, out var vectors) && Crc16(vectors, 0) == _vectorsCrc;
	}
}
