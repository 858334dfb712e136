// Stand-in for the metering device flashed by the "CE838 M2" plug-in (011): NCP frames
// 06 | address u32 | flags | command | payload | CRC-16 (start 0, high byte first), in SLIP;
// replies carry flag 0x80. 01 whois, 0C status, 09 init (CRC-32, size, Id Ver Var Hard Fmt, block
// size P; all four product bytes FF = clear; the running version again = error 9), 0A block kept by
// number, 0B missed blocks (of ceil(size / P)), 0D apply (not answered when good), D5 / CD mode 8
// deferred apply (answered, takes effect after the delay in seconds). Apply checks the blocks held
// against the size and CRC-32 given at init (error 8 otherwise); the version becomes the image's
// Id.Ver.Var.Hard. Status reports the CRC-32 given at init as its integrity value.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceStandIn
{
	public class M2Device : StandInDevice
	{
		/// <summary>Init payload: CRC-32 u32, size u32, Id, Ver, Var, Hard, Fmt, P u16.</summary>
		private byte[] _init = new byte[15];
		private string _pendingVersion;
		private DateTime _applyAt;

		private int Size => BitConverter.ToInt32(_init, 4);
		private int BlockSize => BitConverter.ToUInt16(_init, 13);
		private int BlockCount => BlockSize == 0 ? 0 : (Size + BlockSize - 1) / BlockSize;

		protected override int DeviceFrameLength(ReadOnlySpan<byte> buffer) => SlipFrameLength(buffer);

		protected override byte[] Reply(byte[] request)
		{
			if (_pendingVersion != null && DateTime.Now >= _applyAt)
			{
				Version = _pendingVersion;
				_pendingVersion = null;
			}
			var f = Unslip(request);
			if (f.Length < 9 || f[0] != 0x06 || Crc16(f.AsSpan(0, f.Length - 2), 0) != (f[^2] << 8 | f[^1]))
				return null;
			var data = f[7..^2];
			switch (f[6])
			{
				case 0x01:
					return Answer(0x01, new byte[] { 1 }.Concat(VersionBytes()));
				case 0x0C:
					var status = new List<byte>();
					status.AddRange(BitConverter.GetBytes(Blocks.Values.Sum(b => b.Length)));
					status.AddRange(_init[4..8]);
					status.AddRange(_init[0..4]);
					status.AddRange(_init[8..13]);
					status.Add((byte)(ImageGood() ? 1 : 0));
					status.AddRange(_init[13..15]);
					status.AddRange(BitConverter.GetBytes(Blocks.Count == 0 ? 0 : Blocks.Keys.Max()));
					return Answer(0x0C, status);
				case 0x09:
					if (data[8..12].SequenceEqual(VersionBytes()))
						return Answer(0x07, new byte[] { 9 });
					Blocks.Clear();
					_init = data[..15];
					return Answer(0x09);
				case 0x0A:
					int block = BitConverter.ToInt32(data, 0);
					if (Drop(block))
						return null;
					Blocks[block] = data[8..];
					return Answer(0x0A);
				case 0x0B:
					var missed = Enumerable.Range(0, BlockCount).Where(b => !Blocks.ContainsKey(b))
						.Take((int)BitConverter.ToUInt32(data, 0)).ToList();
					return Answer(0x0B, BitConverter.GetBytes(missed.Count).Concat(missed.SelectMany(BitConverter.GetBytes)));
				case 0x0D:
					if (!ImageGood())
						return Answer(0x07, new byte[] { 8 });
					Version = string.Join(".", _init[8..12]);
					return null;
				case 0xD5:
				case 0xCD:
					// CD is the mode command: mode 8 is the deferred apply, other modes are acknowledged
					if (f[6] == 0xCD && BitConverter.ToUInt32(data, 4) != 8)
						return Answer(0xCD);
					if (!ImageGood())
						return Answer(0x07, new byte[] { 8 });
					_pendingVersion = string.Join(".", _init[8..12]);
					_applyAt = DateTime.Now.AddSeconds(BitConverter.ToUInt32(data, f[6] == 0xD5 ? 0 : 8));
					return Answer(f[6]);
			}
			return null;
		}

		private bool ImageGood()
		{
			var image = Image;
			return BlockCount > 0 && Enumerable.Range(0, BlockCount).All(Blocks.ContainsKey)
				&& image.Length == Size && Crc32(image) == BitConverter.ToUInt32(_init, 0);
		}

		private static byte[] Answer(byte command, IEnumerable<byte> payload = null)
		{
			var frame = new List<byte> { 0x06, 0, 0, 0, 0, 0x80, command };
			frame.AddRange(payload ?? Array.Empty<byte>());
			var crc = Crc16(frame.ToArray(), 0);
			frame.Add((byte)(crc >> 8));
			frame.Add((byte)crc);
			return Slip(frame);
		}
	}
}
