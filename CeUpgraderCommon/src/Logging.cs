using System;
using System.Reflection;

namespace CeUpgraderCommon
{
	/// <summary>
	/// Уровни логирования; каждый уровень - отдельный бит, чтобы их можно было объединять.
	/// </summary>
	[Flags]
	public enum LogLevel
	{
		INFO = 1,
		WARNING = 2,
		ERROR = 4,
		DEBUG = 8,
		FATAL = 16,
		MESSAGE = 32,
		TRACE = 64
	}

	public interface ILogger
	{
		void Log<T>(T line, LogLevel logLevel);
	}

	public static class LoggerExtensions
	{
		public static void Info<T>(this ILogger logger, T message) => logger?.Log(message, LogLevel.INFO);
		public static void Debug<T>(this ILogger logger, T message) => logger?.Log(message, LogLevel.DEBUG);
		public static void Warning<T>(this ILogger logger, T message) => logger?.Log(message, LogLevel.WARNING);
		public static void Trace<T>(this ILogger logger, T message) => logger?.Log(message, LogLevel.TRACE);
		public static void Fatal<T>(this ILogger logger, T message) => logger?.Log(message, LogLevel.FATAL);
		/// <summary>
		/// Дампы обмена с устройством
		/// </summary>
		public static void RawMessages<T>(this ILogger logger, T message) => logger?.Log(message, LogLevel.MESSAGE);

		public static void Error<T>(this ILogger logger, T message, Exception ex = null)
		{
			logger?.Log(ex == null ? message?.ToString() : $"{message} {ex.GetExceptionDescription()}", LogLevel.ERROR);
		}

		/// <summary>
		/// Logs an unexpected exception of a device request and returns it as a device error.
		/// </summary>
		public static Error UnexpectedDeviceError(this ILogger logger, Exception ex)
		{
			logger.Error("Непредвиденная ошибка устройства:", ex);
			return CeUpgraderCommon.Error.DeviceError(ex.Message, ex);
		}

		/// <summary>
		/// Logs an unexpected exception and returns the text the client should read.
		/// </summary>
		public static string UnexpectedError(this ILogger logger, Exception ex)
		{
			logger.Error("Непредвиденная ошибка:", ex);
			return $"Непредвиденная ошибка: {ex.Message}";
		}

		public static string GetExceptionDescription(this Exception ex)
		{
			var description = $"{ex.GetType().Name}: {ex.Message}";
			if (ex.InnerException != null)
				description += $" -> {ex.InnerException.GetExceptionDescription()}";
			return description + Environment.NewLine + ex.StackTrace;
		}

		public static string GetAssemblyVersion(this Assembly assembly) => assembly?.GetName().Version?.ToString() ?? string.Empty;
	}
}
