/*
 * Builds a Gurux DLMS secure client from exchange settings, with logical name referencing, the
 * DLMS standard, and HDLC or wrapper framing. GMAC settings get authenticated encryption with
 * ASCII keys; any other authentication uses High with a password and no ciphering.
 */
using Gurux.DLMS;
using Gurux.DLMS.Enums;
using Gurux.DLMS.Objects.Enums;
using Gurux.DLMS.Secure;
using System.Text;

namespace CeUpgrSpds2
{
    class DlmsClientHelper
    {
        public static GXDLMSSecureClient CreateDlmsClient(DlmsExchangeSettings settings)
        {
            var dc = new GXDLMSSecureClient();
            dc.UseLogicalNameReferencing = true;
            dc.Standard = Standard.DLMS;
            dc.InterfaceType = settings.Interface == InterfaceTypeSett.Hdlc ? InterfaceType.HDLC : InterfaceType.WRAPPER;
            dc.ClientAddress = settings.ClientAddress;
            dc.Authentication = settings.Authentication == AuthenticationType.Gmac ? Authentication.HighGMAC : Authentication.High;
            // Combines logical address 1 with the device ID as the physical address into a
            // four-byte server address.
            dc.ServerAddress = GXDLMSClient.GetServerAddress(1, settings.DeviceID, 4);
            // Every client gets the same fixed system title, whatever the settings.
            dc.Ciphering.SystemTitle = Encoding.ASCII.GetBytes("EMR00000");
            if (settings.Authentication == AuthenticationType.Gmac)
            {
                // Keys are the ASCII bytes of the setting strings, so each key's length follows
                // its string's length.
                dc.Ciphering.AuthenticationKey = Encoding.ASCII.GetBytes(settings.AuthenticationKey);
                dc.Ciphering.BlockCipherKey = Encoding.ASCII.GetBytes(settings.BlockChiperKey);
                dc.Ciphering.SecurityPolicy = SecurityPolicy.AuthenticatedEncrypted;
            }
            else
            {
                dc.Ciphering.SecurityPolicy = SecurityPolicy.Nothing;
                dc.Authentication = Authentication.High;
                dc.Ciphering.Security = Security.None;
                // ASCII encoding turns any non-ASCII password character into a '?' byte.
                dc.Password = Encoding.ASCII.GetBytes(settings.Password);
            }
            return dc;
        }
    }
}
