/*
 * Helpers for firmware data: a holder for firmware bytes, hex formatting of byte arrays and a
 * chainable CRC-32.
 */
using System;

namespace ceUpgrDeviceCe308Spds
{
	using CeUpgraderCommon;

	class Utils
	{
		public class FirmwareFile
		{
			public FirmwareFile(FirmwareContainer container)
			{
				// Copies the container's firmware bytes into a new array.
				HexBytes = container.FirmwareBytesMemory.ToArray();
			}

			public string Name;
			public uint Crc;
			public byte[] HexBytes { get; set; }
		}


		public static string ByteArrayToString(byte[] ba)
		{
			if (ba is null || ba.Length == 0)
				return string.Empty;

			// Writes bytes as hex pairs separated by spaces, e.g. "01 AB".
			return BitConverter.ToString(ba).Replace("-", " ", StringComparison.Ordinal);
		}

		/// <summary>
		/// Reflected CRC-32, polynomial 0xEDB88320, over the first len bytes; pass 0 to start, or a
		/// previous result to continue across blocks.
		/// </summary>
		public static uint CalcCRC32(uint prevCrc, ReadOnlySpan<byte> pBlock, uint len)
		{
			int i = 0;
			uint crc = prevCrc ^ 0xffffffff;
			while (i < len)
			{
				crc = crc ^ pBlock[i++];
				for (ushort j = 0; j < 8; j++)
				{
					crc = (crc & 0x01) > 0 ? (crc >> 1) ^ 0xedb88320 : crc >> 1;
				}
			}
			return crc ^ 0xffffffff;
		}
	}
}
