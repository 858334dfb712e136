// Stand-in for the metering device flashed by the "Device_MCP" plug-in (014): frames
// C0 07 01 11 | V2 u32 | length u16 (total - 10) | MAC u32 | command | payload | CRC-16 (start
// 0xFFFF) of bytes 1..end of payload, low byte first; replies 91, FF FF FF FF, its MAC. Requests
// for another MAC are not answered. 01 whois, 0C status, 09 init (P u16, then the image's
// descriptor: V0 at 0, V1 at 2, V2 u32 at 4, data length u32 at 18, CRC-16 (start 0xFFFF) of the
// data at 22), 0A block kept by number, 0B 128-byte map part (1 = held; blocks past the image
// count as held), 0D apply: the blocks held are checked against the data length and CRC (error 07
// code 8 otherwise); the version becomes the descriptor's V0.V1.V2, V3 stays.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceStandIn
{
	public class McpDevice : StandInDevice
	{
		private byte[] _descriptor = new byte[24];
		private int _blockSize;

		private int DataLength => BitConverter.ToInt32(_descriptor, 18);
		private int BlockCount => _blockSize == 0 ? 0 : (DataLength + _blockSize - 1) / _blockSize;

		protected override int DeviceFrameLength(ReadOnlySpan<byte> buffer)
		{
			int start = buffer.IndexOf((byte)0xC0);
			if (start < 0)
				return buffer.Length;
			if (buffer.Length < start + 10)
				return 0;
			int total = start + 10 + (buffer[start + 8] | buffer[start + 9] << 8);
			return buffer.Length >= total ? total : 0;
		}

		protected override byte[] Reply(byte[] request)
		{
			var f = request[Array.IndexOf(request, (byte)0xC0)..];
			if (f.Length < 17 || f[1] != 0x07 || f[2] != 0x01 || BitConverter.ToUInt32(f, 10) != (uint)Address
				|| Crc16(f.AsSpan(1, f.Length - 3), 0xFFFF) != BitConverter.ToUInt16(f, f.Length - 2))
				return null;
			var data = f[15..^2];
			var v = Version.Split('.').Select(uint.Parse).ToArray();
			switch (f[14])
			{
				case 0x01:
					return Answer(0x01, new byte[] { 0, 0, (byte)v[0], (byte)v[1] }.Concat(BitConverter.GetBytes(v[2])).Append((byte)v[3]));
				case 0x0C:
					var status = new byte[23];
					BitConverter.GetBytes(DataLength).CopyTo(status, 4);
					status[12] = _descriptor[0];
					status[13] = _descriptor[2];
					_descriptor.AsSpan(4, 2).CopyTo(status.AsSpan(14));
					BitConverter.GetBytes((ushort)_blockSize).CopyTo(status, 17);
					BitConverter.GetBytes(Blocks.Count == 0 ? 0 : Blocks.Keys.Max()).CopyTo(status, 19);
					return Answer(0x0C, status);
				case 0x09:
					_blockSize = BitConverter.ToUInt16(data, 0);
					_descriptor = data[2..];
					Blocks.Clear();
					return Answer(0x09);
				case 0x0A:
					int block = BitConverter.ToUInt16(data, 0);
					if (Drop(block))
						return null;
					Blocks[block] = data[2..];
					return Answer(0x0A);
				case 0x0B:
					int position = BitConverter.ToUInt16(data, 2);
					var part = new byte[134];
					BitConverter.GetBytes((ushort)position).CopyTo(part, 2);
					for (int i = 0; i < 128 * 8; i++)
					{
						int b = (position + i / 8) * 8 + i % 8;
						if (Blocks.ContainsKey(b) || b >= BlockCount)
							part[6 + i / 8] |= (byte)(1 << (i % 8));
					}
					return Answer(0x0B, part);
				case 0x0D:
					var image = Image;
					if (BlockCount == 0 || !Enumerable.Range(0, BlockCount).All(Blocks.ContainsKey) || image.Length < DataLength
						|| Crc16(image.AsSpan(0, DataLength), 0xFFFF) != BitConverter.ToUInt16(_descriptor, 22))
						return Answer(0x07, new byte[] { 8 });
					Version = $"{_descriptor[0]}.{_descriptor[2]}.{BitConverter.ToUInt32(_descriptor, 4)}.{v[3]}";
					return Answer(0x0D);
			}
			return null;
		}

		private byte[] Answer(byte command, IEnumerable<byte> payload = null)
		{
			var frame = new List<byte> { 0xC0, 0x07, 0x01, 0x91, 0xFF, 0xFF, 0xFF, 0xFF, 0, 0 };
			frame.AddRange(BitConverter.GetBytes((uint)Address));
			frame.Add(command);
			frame.AddRange(payload ?? Array.Empty<byte>());
			int length = frame.Count + 2 - 10;
			frame[8] = (byte)length;
			frame[9] = (byte)(length >> 8);
			var crc = Crc16(frame.ToArray().AsSpan(1), 0xFFFF);
			frame.Add((byte)crc);
			frame.Add((byte)(crc >> 8));
			return frame.ToArray();
		}
	}
}
