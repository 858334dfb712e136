using System;
using System.Collections.Generic;

namespace CeUpgraderCommon
{
	public class DeviceVersion
	{
		public string Id { get; set; }
		public string Version { get; set; }
		public string Variant { get; set; }
		public string Hard { get; set; }

		public DeviceVersion(string id, string version, string variant, string hard)
		{
			Id = id;
			Version = version;
			Variant = variant;
			Hard = hard;
		}

		public override string ToString() => $"{Id}.{Version}.{Variant}.{Hard}";
	}

	public class DeviceInfo
	{
		public Guid Guid { get; set; }
		public string Name { get; set; }
		public Dictionary<string, object> Settings { get; set; } = new Dictionary<string, object>();
	}

	/// <summary>
	/// Базовый класс настроек канала
	/// </summary>
	public class ConnectionLibSettings
	{
	}

	/// <summary>
	/// Marks a settings property that makes up the channel's hash.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class IdentifierAttribute : Attribute
	{
	}

	/// <summary>
	/// Базовый класс настроек протокола устройства
	/// </summary>
	public class ProtocolSettings
	{
		public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(10);
	}
}
