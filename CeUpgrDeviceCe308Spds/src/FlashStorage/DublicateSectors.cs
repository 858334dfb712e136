/*
 * Finds a run of uniform sectors whose first block numbers differ step by step by the sector's
 * block count. It builds one run from the sectors that start at a requested block number and one
 * from all uniform sectors. The requested run is returned only when it is at least as long as the
 * longest run overall. The nested helper splits a list into runs and picks the longest in its
 * constructor, so MaxRange is ready once it is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CeUpgrDeviceCe308Spds.FlashStorage
{
	static class DublicateSectors
	{
		public static List<Sector> GetDublicateSectors(Sector[] sectors, int blockInSector, params int[] blocknumbers)
		{
			List<Sector> candidates = new List<Sector>();

			var uniformSectors = sectors.Where(x => x.IsAllEquals).ToList();

            foreach (var item in uniformSectors)
			{
				// Only the first block's number is checked, so a sector is picked when its
				// starting block is among the requested numbers.
				if (item.IsAllEquals && blocknumbers.Contains(item.Bloks[0].BlockNumber))
				{
					candidates.Add(item);
				}
			}

			var candidateRange = new EqualsSectors(candidates, blockInSector).MaxRange;

			var longestRange = new EqualsSectors(sectors.Where(x => x.IsAllEquals).ToList(), blockInSector).MaxRange;

			// MaxRange stays null when no run could be formed, and then an empty list is returned.
			if (candidateRange == null || longestRange == null)
			{
				return new List<Sector>();
			}

			else
			{
				// Example: a requested run of 3 sectors against a longest run of 5 gives an empty
				// list, while equal lengths return the requested run.
				if (candidateRange.Count < longestRange.Count)
				{
					return new List<Sector>();
				}

				return candidateRange;
			}
        }



		#region Class

		class EqualsSectors
		{
			private int mSectorSize;

			private List<Sector> mAllSectors ;

			private readonly List<List<Sector>> mAllRanges;

			public List<Sector> MaxRange { get; private set; }

			private void Split()
			{
				var sectorsWithEqualsBytes = mAllSectors.Where(x => x.IsAllEquals).ToList();

				List<Sector> range = new List<Sector>();

				// Each sector is compared with the next one, and the sector is added to the
				// current run either way. A gap closes the run. Math.Abs lets descending numbering
				// count as adjacent too.
				for (int i = 0; i < sectorsWithEqualsBytes.Count - 1; i++)
				{
					if (Math.Abs(sectorsWithEqualsBytes[i].Bloks[0].BlockNumber -
						sectorsWithEqualsBytes[i + 1].Bloks[0].BlockNumber) == mSectorSize)//проверяеем что блоки диапазонов соседствующих секторов и длинной сектора
					{
						range.Add(sectorsWithEqualsBytes[i]);//Добавляем
					}
					else//если это не так то это будет последний сектор в диапазоне а первый в нвоом
					{
						range.Add(sectorsWithEqualsBytes[i]);
						mAllRanges.Add(range);

						range = new List<Sector>();
					}
				}

				if (range.Count > 0)
				{
					mAllRanges.Add(range);

					range = new List<Sector>();
				}

				// With fewer than two uniform sectors the loop forms no run, so MaxRange stays
				// null.
				if (mAllRanges.Count == 0 || sectorsWithEqualsBytes.Count == 0)
				{
					return;
				}

				var lastSectorInlast = mAllRanges.LastOrDefault()?.LastOrDefault();

				// The last sector is appended only when it is one step after the final run's last
				// sector. Example with step 4 and first blocks 0,4,8,20: the runs are [0,4,8] and
				// 20 is not appended.
				if (lastSectorInlast == null ||
					 Math.Abs(lastSectorInlast.Bloks[0].BlockNumber - sectorsWithEqualsBytes.LastOrDefault().Bloks[0].BlockNumber) == mSectorSize)
				{
					mAllRanges.LastOrDefault().Add(sectorsWithEqualsBytes.LastOrDefault());
				}

			}

			

			/// <summary>
			/// Keeps the range whose count is largest among the ranges, starting from the first;
			/// ties keep the earlier one.
			/// </summary>
			private void FindMax()
			{
				if (mAllRanges.Count == 0)
				{
					return;
				}

				var max = mAllRanges.FirstOrDefault().Count();

				MaxRange = mAllRanges.FirstOrDefault();

				foreach (var item in mAllRanges)
				{
					if (max < item.Count)
					{
						MaxRange = item;

						max = item.Count;
					}
				}

			}

			/// <summary>
			/// Split must run before FindMax, because FindMax reads the runs that Split fills.
			/// </summary>
			public EqualsSectors(List<Sector> sectors, int secSize)
			{
				mSectorSize = secSize;

				mAllSectors = sectors;

				mAllRanges = new List<List<Sector>>();

				Split();
				FindMax();
			}
		}

		#endregion
	}
}
