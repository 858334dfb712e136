/*
 * Carries a failed exchange as a kind, a message and an optional exception. The channel and device
 * library methods return it inside a Result instead of throwing. The factory methods fill in fixed
 * Russian texts for a timeout and an incompatible version, and otherwise take the caller's
 * message.
 */
using System;

namespace CeUpgraderCommon
{
	public enum ErrorType
	{
		ConnectionTimeout,
		ConnectionError,
		DeviceError,
		/// <summary>
		/// IsDeviceError counts this kind as reported by the device, the same as DeviceError.
		/// </summary>
		IncompatibleVersion
	}

	/// <summary>
	/// Ошибка обмена с устройством или каналом
	/// </summary>
	public class Error
	{
		public ErrorType ErrorType { get; }
		public string Message { get; }
		public Exception Exception { get; }
		/// <summary>
		/// The device itself reported the error.
		/// </summary>
		public bool IsDeviceError => ErrorType == ErrorType.DeviceError || ErrorType == ErrorType.IncompatibleVersion;

		public Error(ErrorType errorType, string message, Exception exception = null)
		{
			ErrorType = errorType;
			Message = message;
			Exception = exception;
		}

		/// <summary>
		/// Only the message is returned, so interpolating an Error shows neither its kind nor its
		/// exception.
		/// </summary>
		public override string ToString() => Message;

		public static Error Timeout() => new Error(ErrorType.ConnectionTimeout, "Таймаут ожидания ответа");
		public static Error ConnectionError(string message, Exception ex = null) => new Error(ErrorType.ConnectionError, message, ex);
		/// <summary>
		/// The message is read from ex, so ex must not be null here.
		/// </summary>
		public static Error ConnectionError(Exception ex) => new Error(ErrorType.ConnectionError, ex.Message, ex);
		public static Error DeviceError(string message, Exception ex = null) => new Error(ErrorType.DeviceError, message, ex);
		public static Error IncompatibleVersion() => new Error(ErrorType.IncompatibleVersion, "Несовместимая версия");
	}
}
