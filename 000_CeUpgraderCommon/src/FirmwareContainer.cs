using System;
using System.IO;
using CSharpFunctionalExtensions;
using Newtonsoft.Json;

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

		private class ContainerFile
		{
			public string Name { get; set; }
			public string Version { get; set; }
			public string Author { get; set; }
			public DateTime CreationDate { get; set; }
			public int BlockSize { get; set; }
			public string Firmware { get; set; }
		}

		public static Result<FirmwareContainer, Error> LoadFirmware(string path)
		{
			try
			{
				var file = JsonConvert.DeserializeObject<ContainerFile>(File.ReadAllText(path));
				var parts = (file?.Version ?? string.Empty).Split('.');
				if (file?.Name == null || parts.Length != 4 || file.Firmware == null || file.BlockSize <= 0)
					return Error.DeviceError($"Неверный формат контейнера {Path.GetFileName(path)}");

				return new FirmwareContainer
				{
					Name = file.Name,
					Version = new DeviceVersion(parts[0], parts[1], parts[2], parts[3]),
					Author = file.Author,
					CreationDate = file.CreationDate,
					BlockSize = file.BlockSize,
					JsonFirmwareName = Path.GetFileName(path),
					FirmwareBytesMemory = Convert.FromBase64String(file.Firmware)
				};
			}
			catch (Exception e)
			{
				return Error.DeviceError($"Ошибка чтения контейнера {Path.GetFileName(path)}: {e.Message}", e);
			}
		}
	}
}
