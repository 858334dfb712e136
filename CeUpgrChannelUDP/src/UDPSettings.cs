/*
 * Holds the UDP channel's port setting, which defaults to 4101.
 */
namespace CeUpgrChannelUDP
{
	using CeUpgraderCommon;

	public class UDPSettings : ConnectionLibSettings
	{
		[Identifier]
		public int Port { get; set; } = 4101;
	}
}
