using System;
namespace CeUpgrSpds2
{
    class ContanerHelper
    {
        public static void ConvertFirmwareToHexBuffer(string firmware, int blockPartSize,
                out byte[] firmwareBytes, out int blocksCount)
        {
            // Input is dash-separated hex pairs, e.g. "0A-FF"; a malformed pair makes
            // Convert.ToByte throw.
            string[] tmp = firmware.Split('-');
            firmwareBytes = new byte[tmp.Length];
            for (int j = 0; j < tmp.Length; j++)
            {
                firmwareBytes[j] = Convert.ToByte(tmp[j], 16);
            }
            // Ceiling division: 10 bytes with 4-byte blocks gives 2, then 3 for the partial tail.
            blocksCount = firmwareBytes.Length / blockPartSize;
            if(blocksCount * blockPartSize != firmwareBytes.Length)
            {
                blocksCount++;
            }
        }
    }
}
