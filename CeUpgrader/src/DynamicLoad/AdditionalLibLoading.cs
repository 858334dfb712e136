/*
 * Loads each .dll from an extra-libraries folder beside the running assembly into the process,
 * logging its name and version. A platform subfolder is appended when the platform name contains
 * that subfolder's name, compared case-insensitively.
 */
using CeUpgraderCommon;
using CSharpFunctionalExtensions;

using System;
using System.IO;
using System.Reflection;

namespace CeUpgrader.DynamicLoad
{
	public class AdditionalLibLoading
	{
		private ILogger _logger;

		public AdditionalLibLoading(ILogger logger)
		{
			_logger = logger;
		}

		public void LoadAdditionalLibraries()
		{
			string folderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + string.Format(@"{0}{1}", Path.DirectorySeparatorChar, DirectoryPaths.AdditionalLibsFolder);

			if (Environment.OSVersion.Platform.ToString().Contains(DirectoryPaths.AdditionalLibsFolderWin, StringComparison.InvariantCultureIgnoreCase))
			{
				folderPath += string.Format(@"{0}{1}", Path.DirectorySeparatorChar, DirectoryPaths.AdditionalLibsFolderWin);
			}
			if (Environment.OSVersion.Platform.ToString().Contains(DirectoryPaths.AdditionalLibsFolderUnix, StringComparison.InvariantCultureIgnoreCase))
			{
				folderPath += string.Format(@"{0}{1}", Path.DirectorySeparatorChar, DirectoryPaths.AdditionalLibsFolderUnix);
			}

			// Directory.GetFiles sits outside the try, so a missing folder throws to the caller; a
			// file that fails to load is logged at Trace and the loop moves on.
			foreach (var dll in Directory.GetFiles(folderPath, "*.dll"))
			{
				try
				{
					var assemblyName = AssemblyName.GetAssemblyName(dll);

					var refLib = Assembly.LoadFrom(dll);
					_logger?.Info("Дополнительная библиотека " + assemblyName.Name + " загружена");
					_logger?.Info("--Версия "+assemblyName.Name + ": " + refLib.GetAssemblyVersion());
				}
				catch (Exception ex)
				{
					_logger?.Trace(ex.GetExceptionDescription());
				}
			}
		}
	}
}
