// Stand-in for the Gurux.DLMS library, which the package registry does not serve. Only what 012
// (DlmsClientHelper.cs) calls: a client that holds its link settings, GXDLMSClient.GetServerAddress,
// GXDLMSSecureClient with its Ciphering, and the enum values named there.
namespace Gurux.DLMS
{
	using Gurux.DLMS.Enums;

	public class GXDLMSClient
	{
		public bool UseLogicalNameReferencing { get; set; }
		public Standard Standard { get; set; }
		public InterfaceType InterfaceType { get; set; }
		public int ClientAddress { get; set; }
		public int ServerAddress { get; set; }
		public Authentication Authentication { get; set; }
		public byte[] Password { get; set; }

		/// <summary>
		/// HDLC server address: the logical address above the physical one, 14 bits each for a
		/// 4-byte address and 7 bits each otherwise; e.g. (1, 0x10, 4) gives 0x4010.
		/// </summary>
		public static int GetServerAddress(int logicalAddress, int physicalAddress, int addressSize)
		{
			int bits = addressSize == 4 ? 14 : 7;
			return (logicalAddress << bits) | physicalAddress;
		}
	}
}

namespace Gurux.DLMS.Secure
{
	using Gurux.DLMS.Enums;
	using Gurux.DLMS.Objects.Enums;

	public class GXCiphering
	{
		public byte[] SystemTitle { get; set; }
		public byte[] AuthenticationKey { get; set; }
		public byte[] BlockCipherKey { get; set; }
		public SecurityPolicy SecurityPolicy { get; set; }
		public Security Security { get; set; }
	}

	public class GXDLMSSecureClient : GXDLMSClient
	{
		public GXCiphering Ciphering { get; } = new GXCiphering();
	}
}

namespace Gurux.DLMS.Enums
{
	public enum Standard { DLMS }
	public enum InterfaceType { HDLC, WRAPPER }
	public enum Authentication { High, HighGMAC }
	public enum Security { None }
}

namespace Gurux.DLMS.Objects.Enums
{
	public enum SecurityPolicy { Nothing, AuthenticatedEncrypted }
}
