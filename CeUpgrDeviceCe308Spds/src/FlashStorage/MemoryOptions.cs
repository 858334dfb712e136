/*
 * Carries flash layout sizes, the block numbers to write, a boot version and a firmware CRC string
 * as plain settable values, with no logic.
 */
namespace CeUpgrDeviceCe308Spds.FlashStorage
{
	class MemoryOptions
    {
		public int[] BlockNumbersToWrite { get; set; }

		public int MaxBlockCount { get; set; }

		public int BlockSize { get; set; }

		public int FrameSize { get; set; }

		public int FrameCount { get; set; }

		public int SectorSize { get; set; }

		public int BootVersion { get; set; }

		public string MeterFirmwareCrc { get; set; }

		public MemoryOptions()
		{

		}
    }
}
