/*
 * Turns a dash-separated hex firmware string into bytes and counts how many fixed-size blocks are
 * needed to cover them.
 */
using System;
namespace CeUpgrSpds2
{
    class ContanerHelper
    {
        public static void ConvertFirmwareToHexBuffer(string firmware, int blockPartSize,
                out byte[] firmwareBytes, out int blocksCount)
        {
            string[] hexPairs = firmware.Split('-');
            firmwareBytes = new byte[hexPairs.Length];
            for (int j = 0; j < hexPairs.Length; j++)
            {
                firmwareBytes[j] = Convert.ToByte(hexPairs[j], 16);
            }
            // Rounds up so a partial last block still counts: 1000 bytes at 256 per block gives 3,
            // then 4.
            blocksCount = firmwareBytes.Length / blockPartSize;
            if(blocksCount * blockPartSize != firmwareBytes.Length)
            {
                blocksCount++;
            }
        }
    }
}
