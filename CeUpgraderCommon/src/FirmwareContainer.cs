using System;
using System.IO;
using CSharpFunctionalExtensions;
using Newtonsoft.Json.Linq;

namespace CeUpgraderCommon
{
	/// <summary>
	/// Контейнер прошивки: JSON-файл с именем библиотеки устройства, версией "a.b.c.d", автором,
	/// датой создания, размером блока и самой прошивкой в base64.
	/// </summary>
	public class FirmwareContainer
	{
		/// <summary>
		/// Имя библиотеки устройства, которая прошивает этот контейнер
		/// </summary>
		public string Name { get; set; }
		public DeviceVersion Version { get; set; }
		public string Author { get; set; }
		public DateTime CreationDate { get; set; }
		/// <summary>
		/// Имя файла контейнера в папке Containers
		/// </summary>
		public string JsonFirmwareName { get; set; }
		public ReadOnlyMemory<byte> FirmwareBytesMemory { get; set; }
		public int BlockSize { get; set; }

		public static Result<FirmwareContainer, Error> LoadFirmware(string path)
		{
			try
			{
				var file = JObject.Parse(File.ReadAllText(path));
				var parts = ((string)file["Version"] ?? string.Empty).Split('.');
				var blockSize = (int?)file["BlockSize"] ?? 0;
				if (file["Name"] == null || parts.Length != 4 || file["Firmware"] == null || blockSize <= 0)
					return Error.DeviceError($"Неверный формат контейнера {Path.GetFileName(path)}");

				return new FirmwareContainer
				{
					Name = (string)file["Name"],
					Version = new DeviceVersion(parts[0], parts[1], parts[2], parts[3]),
					Author = (string)file["Author"],
					CreationDate = (DateTime?)file["CreationDate"] ?? default,
					BlockSize = blockSize,
					JsonFirmwareName = Path.GetFileName(path),
					FirmwareBytesMemory = Convert.FromBase64String((string)file["Firmware"])
				};
			}
			catch (Exception e)
			{
				return Error.DeviceError($"Ошибка чтения контейнера {Path.GetFileName(path)}: {e.Message}", e);
			}
		}
	}
}
