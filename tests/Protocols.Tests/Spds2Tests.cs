/*
 * Tests DLMS exchange settings parsed from JSON and from tilde-separated text, the client built
 * from those settings, and `UpgraderMedia` joining successive received frames.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CeUpgrSpds2;
using CeUpgrSpds2.Dlms;
using Gurux.Common;
using Gurux.DLMS.Enums;
using Gurux.DLMS.Objects.Enums;
using Xunit;

namespace Protocols.Tests
{
	public class Spds2Tests
	{
		[Fact]
		public void Settings_ParseFromJsonAndFromTildes()
		{
			var json = new DlmsExchangeSettings();
			// The JSON key is spelled "ClientAdress", and "HighGMAC" maps to
			// `AuthenticationType.Gmac`.
			Assert.True(json.TryParseFromJson("{\"DeviceID\":17,\"ClientAdress\":1,\"Authentication\":\"HighGMAC\",\"Interface\":\"Hdlc\",\"Password\":\"p\",\"AuthenticationKey\":\"a\",\"BlockChiperKey\":\"b\",\"MaxInfoTX\":128,\"MaxInfoRX\":256}"));
			Assert.Equal((17, 1, AuthenticationType.Gmac, InterfaceTypeSett.Hdlc, "b", 256),
				(json.DeviceID, json.ClientAddress, json.Authentication, json.Interface, json.BlockChiperKey, json.MaxInfoRX));

			var tilde = new DlmsExchangeSettings();
			// Seven fields: the third, "1", gives High, the fourth is the password, and "WRAPPER"
			// selects the wrapped interface.
			Assert.True(tilde.TryParse("17~1~1~p~a~b~WRAPPER"));
			Assert.Equal((17, 1, AuthenticationType.High, InterfaceTypeSett.Wrapped, "p"),
				(tilde.DeviceID, tilde.ClientAddress, tilde.Authentication, tilde.Interface, tilde.Password));
			// Three fields are too few and give false.
			Assert.False(new DlmsExchangeSettings().TryParse("17~1~2"));
		}

		[Fact]
		public void Settings_MalformedJson_IsFalse()
		{
			// Empty or truncated JSON returns false; the test expects no exception.
			Assert.False(new DlmsExchangeSettings().TryParseFromJson(""));
			Assert.False(new DlmsExchangeSettings().TryParseFromJson("{\"DeviceID\":17,"));
		}

		[Fact]
		public void Client_IsCiphered_ForGmac_AndUsesPassword_OtherWise()
		{
			var gmac = DlmsClientHelper.CreateDlmsClient(new DlmsExchangeSettings { Authentication = AuthenticationType.Gmac, AuthenticationKey = "A", BlockChiperKey = "B", Interface = InterfaceTypeSett.Hdlc });
			// The server and client addresses come out as 0x4010 and 0x30 although the settings
			// set neither.
			Assert.Equal((Authentication.HighGMAC, SecurityPolicy.AuthenticatedEncrypted, InterfaceType.HDLC, 0x4010, 0x30),
				(gmac.Authentication, gmac.Ciphering.SecurityPolicy, gmac.InterfaceType, gmac.ServerAddress, gmac.ClientAddress));
			// The two keys are used as their ASCII bytes.
			Assert.Equal("AB", Encoding.ASCII.GetString(gmac.Ciphering.AuthenticationKey) + Encoding.ASCII.GetString(gmac.Ciphering.BlockCipherKey));

			var high = DlmsClientHelper.CreateDlmsClient(new DlmsExchangeSettings { Interface = InterfaceTypeSett.Wrapped });
			Assert.Equal((Authentication.High, SecurityPolicy.Nothing, Security.None, InterfaceType.WRAPPER),
				(high.Authentication, high.Ciphering.SecurityPolicy, high.Ciphering.Security, high.InterfaceType));
			// With no password given, the client gets this 16-character password.
			Assert.Equal("1234567812345678", Encoding.ASCII.GetString(high.Password));
		}

		[Fact]
		public async Task Media_JoinsReplyFrames_AsBytesAndAsText()
		{
			// Four replies: two byte frames for the byte receives, then two text frames.
			var media = new UpgraderMedia(new ScriptedChannel(new byte[] { 1, 2, 3 }, new byte[] { 4, 5 }, Encoding.ASCII.GetBytes("AB"), Encoding.ASCII.GetBytes("CD")))
				{ Timeout = TimeSpan.FromSeconds(5) };
			var bytes = new ReceiveParameters<byte[]>();
			await media.Receive(bytes, CancellationToken.None);
			// The same parameters passed again carry the earlier reply forward, so 1,2,3 and 4,5
			// are joined.
			var joined = await media.Receive(bytes, CancellationToken.None);
			Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, joined.Value.Reply);

			var text = new ReceiveParameters<string>();
			await media.Receive(text, CancellationToken.None);
			await media.Receive(text, CancellationToken.None);
			Assert.Equal("ABCD", text.Reply);
			// The queue is now empty, so the channel's failure ends this receive.
			Assert.True((await media.Receive(text, CancellationToken.None)).IsFailure);
		}
	}
}
