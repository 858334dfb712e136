/*
 * Wraps one frame's bytes together with its index in the block and the block's number. It decides
 * once, at construction, whether every byte equals the first. The indexer setter changes bytes
 * without updating that flag.
 */
using System;
using System.Linq;

namespace CeUpgrDeviceCe308Spds.FlashStorage
{
	class Frame
	{

		public int FrameNumber { get; }

		public int BlockNumber { get; }

		public byte[] Bytes { get; }

		public bool IsAllEquals { get; }

		public byte this[int index]
		{
			get { return Bytes[index]; }
			set { Bytes[index] = value; }
		}

		public Frame(byte[] bytes, int number, Block parentBlock)
		{
			FrameNumber = number;

			BlockNumber = parentBlock.BlockNumber;

			Bytes = bytes;

			// First throws on an empty array, so a frame needs at least one byte.
			var firstByte = Bytes.First();

			IsAllEquals = Bytes.All(x => x.Equals(firstByte));
		}
	}
}
