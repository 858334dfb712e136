/*
 * Settings for opening direct access: session password, interface number and idle timeout.
 */
using System;

namespace CeUpgrader.DirectAccess.IECDirectAccess
{
	public class DirectAccessOptions
	{
		public string IECPassword { get; set; } = "777777";

		public byte InterfaceNumber { get; set; } = 1;

		public TimeSpan DATimeout { get; set; } = TimeSpan.FromSeconds(30);
	}
}
