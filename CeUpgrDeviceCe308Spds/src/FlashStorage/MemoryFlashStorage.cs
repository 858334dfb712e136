/*
 * Turns a flat flash image into sectors of blocks of frames and looks up blocks by number across
 * all sectors. Sectors stays null until Fill runs, so Fill must come before GetBlocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CeUpgrDeviceCe308Spds.Utils;

namespace CeUpgrDeviceCe308Spds.FlashStorage
{
	class MemoryFlashStorage
    {
        public int SectorSize { get; set; }

		public int BlockSize { get; set; }

		public int CountBlockInSector { get; set; }

        public int FrameSize { get; set; }

        public Sector[] Sectors { get; set; }

        public MemoryFlashStorage(int sectorSize, int blockSize, int frameSize, int countBlockInSector)
        {
            SectorSize = sectorSize;
            BlockSize = blockSize;
            FrameSize = frameSize;
            CountBlockInSector = countBlockInSector;        
        }

        public List<Block> GetBlocks(params int[] blocknumbers)
        {
            return Sectors.SelectMany(sector => sector.Bloks, (sector, block) => new { sector, block })
                          .Where(i => blocknumbers.Contains(i.block.BlockNumber))
                          .Select(i => i.block).ToList();
        }

        public void Fill(byte[] bytes)
        {
            // Example: BlockSize 256 and FrameSize 64 give 4 frames per block. The bytes are cut
            // into 64-byte frames and then grouped by 4, and blocks are numbered 0 upward in
            // order. A short tail becomes a shorter last frame or block.
            var countFrm = BlockSize / FrameSize;

			var blockFrames = bytes.DoubleSplitArray(FrameSize, countFrm);

			var blocks = new Block[blockFrames.Length];

			for (int i = 0; i < blocks.Length; i++)
			{
				blocks[i] = new Block(blockFrames[i], i);
			}

			// Blocks are taken CountBlockInSector at a time, and a remainder forms a smaller last
			// sector.
			var sectorBlocks = blocks.Split(CountBlockInSector).ToList();

			Sectors = new Sector[sectorBlocks.Count];

			for (int i = 0; i < Sectors.Length; i++)
			{
				Sectors[i] = new Sector(sectorBlocks[i].ToArray());
			}
		}

    }
}
