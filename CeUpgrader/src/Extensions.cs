/*
 * Small extension helpers: dates in the round-trip "O" format, versions joined with " | ", and a
 * library-type lookup that returns a failed Result when the name is missing.
 */
using System.Collections.Generic;
using CeUpgraderCommon;
using CSharpFunctionalExtensions;

namespace CeUpgrader
{
	/// <summary>
	/// Расширения общего назначения
	/// </summary>
	public static class Extensions
	{
		public static string GetFormattedDate(this System.DateTime date) => date.ToString("O");

		public static string GetStringVersions(this IEnumerable<DeviceVersion> versions) => string.Join(" | ", versions);

		public static Result<System.Type> GetTypeLibType(this IDictionary<string, LibraryInfo> libInfos, string libName)
		{
			if (!libInfos.TryGetValue(libName, out var libInfo)) return Result.Failure<System.Type>($"ОШИБКА библиотека {libName} не найдена!");

			return libInfo.LibType;

		}

		/// <summary>
		/// A shared stub connection created once with a null argument and kept in a static field.
		/// </summary>
		internal static ConnectionStub.ConnectionLibStub ConnectionLibStub = new ConnectionStub.ConnectionLibStub(null);

	}
}
