/*
 * Reflection and LINQ helpers that configure objects from loose key/value data and turn stored
 * connection models into settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CeUpgrader.Models;
using CeUpgrader.SaveLoadProviders;
using CeUpgraderCommon;
using CSharpFunctionalExtensions;

namespace CeUpgrader
{
	internal static class Helpers
	{
		/// <summary>
		/// Keys match public property names case-insensitively, and unknown keys are skipped. Enums
		/// are parsed from the value's string, TimeSpan through TimeSpan.Parse, and anything else
		/// through Convert.ChangeType. A failing key is logged at Debug when a logger is given, and
		/// the remaining keys are still applied.
		/// </summary>
		internal static void FillProperties<T>(this T target, Dictionary<string, object> props, ILogger logger = null)
		{
			var targetType = target.GetType();
			//Устанавливаем свойства динамическими библиотками
			var propInfos = targetType.GetProperties();

			foreach (var item in props)
			{
				try
				{
					var pInfo = propInfos.FirstOrDefault(p => p.Name.Equals(item.Key, StringComparison.InvariantCultureIgnoreCase));
					if (pInfo == null) continue;

					object newValue;

					if (pInfo.PropertyType.IsEnum)
					{
						newValue = Enum.Parse(pInfo.PropertyType, item.Value.ToString());
					}
					else if (pInfo.PropertyType.Name == nameof(TimeSpan))
					{
						newValue = TimeSpan.Parse(item.Value.ToString());
					}
					else
					{
						newValue = Convert.ChangeType(item.Value, pInfo.PropertyType);
					}

					pInfo.SetValue(target, newValue, null);
				}
				catch (Exception e)
				{
					logger?.Debug($"{targetType.FullName} Error set property {item.Key}: {e.Message}");
				}
			}
		}

		/// <summary>
		/// Models whose CreateLibSettings fails are dropped without being logged. The query is
		/// lazy, so each enumeration calls CreateLibSettings again.
		/// </summary>
		internal static IEnumerable<ConnectionSettings> ToConnectionSettings(this IEnumerable<ConnectionStoreModel> models,
			ConnectionLibProvider connectionLibProvider)
			=> models
				.Select(cst => connectionLibProvider.CreateLibSettings(cst))
				.Where(csResult => csResult.IsSuccess)
				.Select(csSuccResult => csSuccResult.Value);
		
	}
}
