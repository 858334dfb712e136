/*
 * Groups blocks into a sector. At construction the sector is marked uniform only when every block
 * is uniform and each pair of neighbouring block numbers differs by exactly one.
 */
using System;
using System.Linq;

namespace CeUpgrDeviceCe308Spds.FlashStorage
{
	class Sector
	{

		public Block[] Bloks { get; }

		public bool IsAllEquals { get; }

		public Block this[int index]
		{
			get { return Bloks[index];  }
		}

		public Sector(Block[] blocks)
		{
			Bloks = blocks;

			IsAllEquals = Bloks.All(x => x.IsAllEquals && IsAllBlockOrderByNumber);
		}

		public bool IsAllBlockOrderByNumber
		{
			get 
				{
				for (int i = 0; i < Bloks.Length - 1; i++)
				{
					// Math.Abs means descending numbering such as 5,4,3 also passes.
					if (Math.Abs(Bloks[i + 1].BlockNumber - Bloks[i].BlockNumber) != 1)
					{
						return false;
					}
				}

				return true;			
				}
		}
	}
}
