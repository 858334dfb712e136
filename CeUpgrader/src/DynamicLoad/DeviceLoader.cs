/*
 * Finds device libraries in the devices folder under FramePath and registers each concrete
 * IDeviceLib type by the Name of a probe instance. Probes are built over the connection stub, so
 * no real channel is used during the scan. CreateDeviceLib later builds the working instance with
 * the caller's connection and logger. The registry is cleared on each load, and all lookups go
 * through it.
 */
using System.Collections.Generic;

using CeUpgrader.Logger;

using CeUpgraderCommon;


using System;
using System.IO;
using System.Linq;
using System.Reflection;
using CSharpFunctionalExtensions;

namespace CeUpgrader.DynamicLoad
{
	public class DeviceLoader
	{
		private Dictionary<string, LibraryInfo> _loadedDevices = new Dictionary<string, LibraryInfo>();

		private ILogger _logger;
		private readonly LoggerFactory _loggerFactory;

		public DeviceLoader(LoggerFactory loggerFactory, ILogger logger)
		{
			_loggerFactory = loggerFactory;
			_logger = logger;
		}

		/// <summary>
		/// Returns a copy, so callers can keep it across a reload.
		/// </summary>
		public ICollection<string> GetLoadedLibsNames() => new List<string>(_loadedDevices.Keys);

		public void LoadDeviceLibraries()
		{
			_loadedDevices.Clear();

			//найдём все модули, находящиеся в папке DeviceLibs
			string frameFolder = DirectoryPaths.FramePath;
			var dlls = Directory.GetFiles(frameFolder+$"{Path.DirectorySeparatorChar}{DirectoryPaths.DevicesLibFolder}", "*.dll");

			Type libBaseType = typeof(IDeviceLib);
			foreach (var dll in dlls)
			{
				
				try
				{
					var assemblyName = AssemblyName.GetAssemblyName(dll);

					var refLib = Assembly.LoadFrom(dll);
					foreach (var type in refLib.GetTypes())
					{
						if (type != null && libBaseType.IsAssignableFrom(type))
						{
							if (!type.IsAbstract)
							{
								// Device types need a constructor taking a connection and an
								// ILogger; any failure here skips the remaining types of this file
								// and keeps those already registered.
								var libInst = Activator.CreateInstance(type, new object[] { Extensions.ConnectionLibStub, _logger }) as IDeviceLib;
								string libName = libInst.Name;
								// A duplicate Name is ignored, so the first library scanned wins.
								if (!_loadedDevices.ContainsKey(libName))
								{
									_loadedDevices.Add(libName, new LibraryInfo { LibType = type, LibName = refLib.ManifestModule.Name, LibHumanName = libInst.Name });

									_logger?.Info("Загружена библиотека устройства " + libName);
									_logger?.Info("--Версия " + refLib.GetName().Name + ": " + refLib.GetAssemblyVersion());
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					_logger?.Trace(ex.GetExceptionDescription());
				}
			}

			if (!_loadedDevices.Any())
			{
				_logger?.Warning("Нет загруженных библиотек устройств");
			}

		}

		/// <summary>
		/// Создание экземпляра библиотеки устройства
		/// </summary>
		/// <param name="libName"></param>
		/// <param name="connection"></param>
		/// <returns></returns>
		internal Result<IDeviceLib> CreateDeviceLib(string libName, IConnectionLib connection, ILogger deviceLogger)
		{
			var libTypeRes = GetLibType(libName);
			if (libTypeRes.IsFailure)
			{
				return Result.Failure<IDeviceLib>(libTypeRes.Error);
			}
			// Unlike the probe, this instance is bound to the connection passed in.
			var dev = Activator.CreateInstance(libTypeRes.Value, new object[] { connection, deviceLogger }) as IDeviceLib;
			return Result.Success<IDeviceLib>(dev);
		}

		/// <summary>
		/// Поиск типа библиотеки протокола по имени
		/// </summary>
		/// <param name="libName"></param>
		/// <returns></returns>
		public Result<Type> GetLibType(string libName)
		{
			return Extensions.GetTypeLibType(_loadedDevices, libName);
		}


		/// <summary>
		/// Получить тип настроек конкретного устройства
		/// </summary>
		/// <param name="libName"></param>
		/// <returns></returns>
		public Result<Type> GetLibSettingsType(string libName)
		{
			var libTypeRes = GetLibType(libName);
			if (libTypeRes.IsFailure)
			{
				return libTypeRes;
			}
			var libraryType = libTypeRes.Value;
			var assembly = libraryType.Assembly;
			var defaultType = typeof(ProtocolSettings);
			// Takes the first type in the library's assembly that derives directly from
			// ProtocolSettings; if there is none, the base ProtocolSettings is used, so a failure
			// result comes only from an unknown name.
			var settingsType = assembly.GetTypes().FirstOrDefault((p) => p.BaseType == defaultType);
			if (settingsType == null)
			{
				settingsType = defaultType;
			}

			return Result.Success<Type>(settingsType);
		}
	}
}
