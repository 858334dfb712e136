/*
 * Finds channel libraries by scanning the connections folder under FramePath and loading each
 * .dll. Each concrete IConnectionLib type is registered under the Name reported by a probe
 * instance. The registry maps that name to a LibraryInfo and is rebuilt from empty on each load.
 * CreateConnection, GetLibType and GetLibSettingsType all look names up in it, so
 * LoadConnectionLibraries must run first.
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
	public class ConnectionLoader
	{
		private readonly LoggerFactory _loggerFactory;
		private ILogger _logger;

		/// <summary>
		/// Keyed by the library's own Name, not its file name; the first type to claim a name keeps
		/// it, and later duplicates are skipped silently.
		/// </summary>
		private Dictionary<string, LibraryInfo> _loadedConnections = new Dictionary<string, LibraryInfo>();

		public ConnectionLoader(LoggerFactory loggerFactory, ILogger logger)
		{
			_loggerFactory = loggerFactory;
			_logger = logger;
		}

		public int LibsCount => _loadedConnections.Count;

		/// <summary>
		/// Returns the dictionary's live key collection, which changes when libraries are reloaded.
		/// </summary>
		public IEnumerable<string> GetLoadedLibsNames() => _loadedConnections.Keys;

		public void LoadConnectionLibraries()
		{
			_loadedConnections.Clear();

			string frameFolder = DirectoryPaths.FramePath;

			var dlls = Directory.GetFiles(frameFolder + $"{Path.DirectorySeparatorChar}{DirectoryPaths.ConnectionsLibFolder}", "*.dll");
			Type libBaseType = typeof(IConnectionLib);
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
								// This probe instance exists only to read Name, so the type needs
								// a constructor taking one ILogger. Otherwise the exception skips
								// the rest of this file, while types already registered from it
								// stay.
								var libInst = Activator.CreateInstance(type, new object[] { _logger }) as IConnectionLib;

								string libName = libInst.Name;
								if (!_loadedConnections.ContainsKey(libName))
								{
									_loadedConnections.Add(libName, new LibraryInfo { LibType = type, LibName = refLib.ManifestModule.Name, LibHumanName = libInst.Name });
									_logger?.Info("Загружена библиотека канала связи " + libName);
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

			if (_loadedConnections.Count < 1)
			{
				_logger?.Warning("Нет загруженных библиотек канала связи");
			}

		}

		/// <summary>
		/// Создание экземпляра подключения к каналу
		/// </summary>
		/// <param name="libName"></param>
		/// <returns></returns>
		public Result<IConnectionLib> CreateConnection(string libName, ILogger connectionLogger)
		{
			var libTypeRes = GetLibType(libName);
			if (libTypeRes.IsFailure)
			{
				return Result.Failure<IConnectionLib>(libTypeRes.Error);
			}

			// Each call builds a fresh instance with the caller's logger.
			var connection = Activator.CreateInstance(libTypeRes.Value, new object[] { connectionLogger }) as IConnectionLib;
			return Result.Success<IConnectionLib>(connection);


		}


		/// <summary>
		/// Поиск типа библиотеки протокола по имени
		/// </summary>
		/// <param name="libName"></param>
		/// <returns></returns>
		public Result<Type> GetLibType(string libName)
		{
			return Extensions.GetTypeLibType(_loadedConnections, libName);
		}


		/// <summary>
		/// Получить тип настроек конкретного канала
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

			// Only a direct subclass of ConnectionLibSettings counts, and the first one found in
			// the library's assembly is used; unlike device libraries there is no default.
			var settingsType = libTypeRes.Value.Assembly.GetTypes().FirstOrDefault((p) => p.BaseType == typeof(ConnectionLibSettings));
			if (settingsType == null)
			{
				return Result.Failure<Type>($"Ошибка получения настроек канала {libName}");
			}
			return Result.Success<Type>(settingsType);

		}
	}
}
