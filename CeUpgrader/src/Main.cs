/*
 * Builds a Ninject kernel and takes the logger factory, dynamic-library storage, save/load
 * providers and Flasher from it. Dynamic libraries are loaded before the logger is created and
 * before any provider is resolved. Missing directories are created before the providers are
 * fetched. FlasherStatistic is built by hand from the same session and statistics providers and
 * logger. Disposing Main disposes only the Flasher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CeUpgrader.Flasher;
using CeUpgrader.Logger;
using CeUpgrader.SaveLoadProviders;
using CeUpgrader.Ninject;
using CeUpgraderCommon;
using Ninject;

namespace CeUpgrader
{
	public class Main: IDisposable
	{		
		private readonly ILogger _logger;
		
		/// <summary>
		/// Фабрика для создания логгеров
		/// </summary>
		public LoggerFactory LoggerFactory { get; private set; }
		/// <summary>
		/// Класс, целиком обвешанный проверками на пропущенные блоки
		/// </summary>
		public Flasher.Flasher Flasher { get; }
				
		public bool isSessionsLoaded = false;
		public SessionProvider SessionProvider { get; }
		public DevicesProvider DevicesProvider { get; }
		public SettingsProvider SettingsProvider { get; }
		public ConnectionLibProvider ConnectionLibProvider { get; }
		public StatisticsProvider StatisticsProvider { get; }
		public DynamicLibStorage DynamicLibStorage { get; }
		public FlasherStatistic FlasherStatistic { get; }

		public Main()
		{
			var kernel = NinjectConfigure.ConfigureKernel();
			//Ninject для получения экземпляров
			LoggerFactory = kernel.Get<LoggerFactory>();
			DynamicLibStorage = kernel.Get<DynamicLibStorage>();
			// This runs before the logger is created and before the providers below are resolved.
			LoadDynamicLibs();
			_logger = LoggerFactory.CreateLogger("");

			_logger.Info("Версия CeUpgrader: " + Assembly.GetExecutingAssembly().GetAssemblyVersion());
			//Создание директорий, если отсутствуют
			DirectoryPaths.CreateMissingPaths();
			//Провайдеры для сохранения/загрузки
			
			SessionProvider = kernel.Get<SessionProvider>();
			DevicesProvider = kernel.Get<DevicesProvider>();
			SettingsProvider = kernel.Get<SettingsProvider>();
			ConnectionLibProvider = kernel.Get<ConnectionLibProvider>();
			StatisticsProvider = kernel.Get<StatisticsProvider>();
			//Flasher's
			Flasher = kernel.Get<Flasher.Flasher>();

			FlasherStatistic = new FlasherStatistic(SessionProvider, StatisticsProvider, _logger);
		}
		/// <summary>
		/// Загрузить список имен контейнеров
		/// </summary>
		public IEnumerable<string> LoadContainerNamesCollection()
		{
			// Returns bare file names, not full paths, from the top level of the containers
			// folder, or an empty sequence when the folder does not exist. The Select is only
			// evaluated when the result is enumerated.
			if (Directory.Exists(DirectoryPaths.ContainersFolderPath))
			{
				var dir = new DirectoryInfo(DirectoryPaths.ContainersFolderPath);
				return dir.GetFiles().Select(file => file.Name);
			}

			return Enumerable.Empty<string>();
		}
		/// <summary>
		/// Загрузка динамических библиотек
		/// </summary>
		private void LoadDynamicLibs()
		{
			DynamicLibStorage.LoadDynamicLibs();
		}

		public void Dispose()
		{
			Flasher?.Dispose();
		}
	}
}
