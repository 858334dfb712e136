/*
 * Holds one block's frames and says whether every frame is made of a single repeated byte value.
 * The list constructor numbers the frames from zero and passes each frame this block, so each
 * frame copies the block's number. Equality compares block numbers only.
 */
using System.Collections.Generic;
using System.Linq;

namespace CeUpgrDeviceCe308Spds.FlashStorage
{
	class Block
	{
		public int BlockNumber { get; set; }

		public Frame[] Frames { get; set; }

		public bool IsAllEquals
		{
			get
			{
				return Frames.All(x => x.IsAllEquals);
			}
		}

		public Frame this[int index]
		{
			get { return Frames[index]; }
		}

		public Block(Frame[] frames)
		{
			Frames = frames;
		}

		public Block(IReadOnlyList<byte[]> bytes, int blockNumber) 
		{
            // BlockNumber is set before the frames are built, because each Frame reads it from
            // this block in its own constructor.
            BlockNumber = blockNumber;

			Frames = new Frame[bytes.Count];

			for (int i = 0; i < Frames.Length; i++)
			{
				Frames[i] = new Frame(bytes[i], i, this);
			}
		}

		public override bool Equals(object obj)
		{
			if (!(obj is Block)) return false;

			return BlockNumber == ((Block)obj).BlockNumber                                             ;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}
}
