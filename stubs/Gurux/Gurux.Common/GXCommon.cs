// Stand-in for the Gurux.Common library, which the package registry does not serve. Only what
// 012 (Dlms/UpgraderMedia.cs) calls: ReceiveParameters<T>.Reply and GXCommon.ByteArrayToObject
// for the reply types UpgraderMedia joins (byte[] and string).
using System;
using System.Text;

namespace Gurux.Common
{
	/// <summary>
	/// Holds the reply gathered so far.
	/// </summary>
	public class ReceiveParameters<T>
	{
		public T Reply { get; set; }
	}

	public static class GXCommon
	{
		/// <summary>
		/// Converts the received bytes to the asked type: byte[] gets a copy of the bytes, string
		/// their ASCII text. index is the count of bytes read.
		/// </summary>
		public static object ByteArrayToObject(byte[] value, Type type, out int index)
		{
			index = value.Length;
			if (type == typeof(byte[]))
				return (byte[])value.Clone();
			if (type == typeof(string))
				return Encoding.ASCII.GetString(value);
			throw new ArgumentException("Unsupported type " + type, nameof(type));
		}
	}
}
