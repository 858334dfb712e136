/*
 * Tests an IEC-style meter protocol over scripted channels. The helpers set even parity in bit 7
 * and a 7-bit sum block check on replies, and `Text` strips parity from sent bytes so that
 * assertions compare plain ASCII. Each protocol test queues replies, runs one read or write, and
 * then checks both the result and the exact bytes sent. The last tests cover flash block layout
 * and the search for uniform sector runs, CRC-32 continuation, and `Scsd` version parsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CeUpgraderCommon;
using CeUpgrDeviceCe308Spds;
using CeUpgrDeviceCe308Spds.FlashStorage;
using ceUpgrDeviceCe308Spds.Mek;
using Xunit;
using Utils = ceUpgrDeviceCe308Spds.Utils;

namespace Protocols.Tests
{
	public class Ce308SpdsTests
	{
		// IEC text with even parity in bit 7.
		static byte[] Par(string s) => Encoding.ASCII.GetBytes(s).Select(b => (byte)(b | (BitOperations.PopCount(b) & 1) << 7)).ToArray();
		/// <summary>
		/// Adds the character codes and keeps the low 7 bits, so "AB" gives 65 + 66 = 131, and 131
		/// &amp; 0x7F = 3.
		/// </summary>
		static char Bcc(string s) => (char)(s.Aggregate(0, (a, c) => a + c) & 0x7F);
		/// <summary>
		/// The check covers the body plus ETX but not STX. Parity is then applied to every byte,
		/// the check character included.
		/// </summary>
		static byte[] Frame(string body) => Par($"\u0002{body}\u0003{Bcc(body + "\u0003")}");
		static string Text(byte[] sent)
		{
			// Every sent byte must have an even number of set bits, so a byte sent without parity
			// fails the test here.
			Assert.All(sent, b => Assert.Equal(0, BitOperations.PopCount(b) % 2));
			return Encoding.ASCII.GetString(sent.Select(b => (byte)(b & 0x7F)).ToArray());
		}
		/// <summary>
		/// The default ident is the one asserted inside the "/?12345678!" sign-on of the requests
		/// below.
		/// </summary>
		static MekProtocol Mek(ScriptedChannel ch, string ident = "12345678") =>
			new MekProtocol(ch, null) { Settings = new ProtocolSettings(), Ident = ident };

		[Fact]
		public async Task GroupRead_SendsParityAndBcc_JoinsChunks_AndAsksAgainForErr22()
		{
			// SNUMB is answered, but VOLTA comes back as ERR22, so the protocol has to ask for
			// VOLTA again.
			var first = Frame("SNUMB(123)VOLTA(ERR22)");
			// The first frame is split after 5 bytes into two receives, so the reply is whole only
			// once both are joined. The third reply answers the repeated VOLTA request with the
			// two values its count of 2 expects.
			var ch = new ScriptedChannel(first[..5], first[5..], Frame("VOLTA(220)(221)"));
			var res = await Mek(ch).ReadGroupCommandArray(new List<GroupValuesReqwest> { new("SNUMB()"), new("VOLTA()", 2) }, CancellationToken.None);

			Assert.Equal(new[] { "123" }, res.Value["SNUMB"]);
			Assert.Equal(new[] { "220", "221" }, res.Value["VOLTA"]);
			var req = "R1\u0002GRPNM(SNUMB()VOLTA())\u0003";
			// Sign-on, SOH, the R1 group request and the check over "R1…ETX" all go out in one
			// send.
			Assert.Equal($"/?12345678!\u0001{req}{Bcc(req)}", Text(ch.Sent[0]));
			// `[..^1]` drops the check character, so only the repeated request for VOLTA alone is
			// compared.
			Assert.EndsWith("GRPNM(VOLTA())\u0003", Text(ch.Sent[1])[..^1]);
		}

		[Fact]
		public async Task Write_AckIsSuccess_BreakIsDeviceError_BroadcastReadsNothing()
		{
			// The second reply is a break frame: 'u' is its check character, since 'B' + '0' + ETX
			// = 66 + 48 + 3 = 117.
			var ch = new ScriptedChannel(Par("\u0006"), Par("\u0001B0\u0003u"));
			Assert.Equal("\u0006", (await Mek(ch).WriteBroadCast("DATE_(24.01.01)", CancellationToken.None)).Value);
			// Reusing the same channel makes this write consume the break frame.
			var err = await Mek(ch).WriteBroadCast("DATE_(24.01.01)", CancellationToken.None);
			Assert.True(err.IsFailure && err.Error.IsDeviceError);
			var req = "W1(777777)\u0002DATE_(24.01.01)\u0003";
			Assert.Equal($"/?12345678!\u0001{req}{Bcc(req)}", Text(ch.Sent[0]));

			var bc = new ScriptedChannel();
			// An empty ident makes a broadcast, and no reply is queued, so any receive would fail.
			// The success with an empty value and the single send show that nothing is read back.
			Assert.Equal("", (await Mek(bc, "").WriteBroadCast("DATE_(24.01.01)", CancellationToken.None)).Value);
			Assert.Single(bc.Sent);
		}

		[Fact]
		public async Task Nak_AndBadBcc_AreTransmissionErrors()
		{
			// The valid frame queued after the NAK must stay unread: one send, one reply left, so
			// a NAK is not retried.
			var nak = new ScriptedChannel(Par("\u0015"), Frame("SNUMB(123)"));
			var res = await Mek(nak).ReadCommandArray(new List<GroupValuesReqwest> { new("SNUMB()") }, CancellationToken.None);
			Assert.True(res.IsFailure);
			Assert.Equal((ErrorType.ConnectionError, 1, 1), (res.Error.ErrorType, nak.Sent.Count, nak.Replies.Count));

			var bad = Frame("SNUMB(123)");
			// Flipping the low bit of the last byte both spoils the check character and breaks its
			// parity.
			bad[^1] ^= 1;
			var err = await Mek(new ScriptedChannel(bad)).WriteBroadCast("DATE_(24.01.01)", CancellationToken.None);
			Assert.True(err.IsFailure && err.Error.ErrorType == ErrorType.ConnectionError);
		}

		[Fact]
		public async Task EchoedRequest_IsSkipped_WhenIdentHasOne()
		{
			// One receive holds an echo of the exact request bytes followed by the real frame. The
			// answer is only found if the echo is skipped.
			var echo = Par("/?12345678!\u0001R1\u0002GRPNM(SNUMB())\u0003" + Bcc("R1\u0002GRPNM(SNUMB())\u0003"));
			var ch = new ScriptedChannel(echo.Concat(Frame("SNUMB(123)")).ToArray());
			var res = await Mek(ch).ReadGroupCommandArray(new List<GroupValuesReqwest> { new("SNUMB()") }, CancellationToken.None);
			Assert.Equal(new[] { "123" }, res.Value["SNUMB"]);
		}

		/// <summary>
		/// Answers every request with the same frame.
		/// </summary>
		class RepeatingChannel : ScriptedChannel
		{
			readonly byte[] _reply;
			public RepeatingChannel(byte[] reply) => _reply = reply;
			/// <summary>
			/// `ToArray` hands each receive its own copy, so a consumer changing the buffer cannot
			/// alter later replies.
			/// </summary>
			public override Task<CSharpFunctionalExtensions.Result<Memory<byte>, Error>> ReceiveAsync(CancellationToken token) =>
				Task.FromResult(CSharpFunctionalExtensions.Result.Success<Memory<byte>, Error>(_reply.ToArray()));
		}

		[Fact]
		public async Task Reads_EndWithDeviceError_WhenAKeyIsNeverAnswered()
		{
			// The short timeout keeps each retry loop brief, and the guard token below bounds the
			// whole test.
			static MekProtocol Quick(byte[] reply) =>
				new MekProtocol(new RepeatingChannel(reply), null) { Settings = new ProtocolSettings { Timeout = TimeSpan.FromMilliseconds(200) }, Ident = "1" };
			using var guard = new CancellationTokenSource(TimeSpan.FromSeconds(5));

			// The reply never contains SNUMB. In the two reads that follow, every reply is ERR22,
			// so no key is ever answered.
			var one = await Quick(Frame("OTHER(1)")).ReadCommandArray(new List<GroupValuesReqwest> { new("SNUMB()") }, guard.Token);
			Assert.True(one.IsFailure && one.Error.IsDeviceError);
			var group = await Quick(Frame("VOLTA(ERR22)")).ReadGroupCommandArray(new List<GroupValuesReqwest> { new("VOLTA()", 2) }, guard.Token);
			Assert.True(group.IsFailure && group.Error.IsDeviceError);
			var named = await Quick(Frame("GRAPE(ERR22)")).ReadOneNamedGroupCommandArray(new List<GroupValuesReqwest> { new("GRAPE(1)"), new("GRAPE(2)") }, guard.Token);
			Assert.True(named.IsFailure && named.Error.IsDeviceError);
		}

		[Fact]
		public void FlashStorage_LaysOutBlocks_AndFindsLongestUniformRun()
		{
			// BlockSize 4 of 2-byte frames, 2 blocks per sector, 8 sectors; sectors 1-3 and 5-6 are uniform.
			var image = Enumerable.Range(0, 64).Select(i => (byte)(i / 8 is 1 or 2 or 3 or 5 or 6 ? 0xFF : i)).ToArray();
			var storage = new MemoryFlashStorage(8, 4, 2, 2);
			storage.Fill(image);

			Assert.Equal(8, storage.Sectors.Length);
			Assert.Equal(new[] { 3, 5 }, storage.GetBlocks(5, 3).Select(b => b.BlockNumber));
			// Block 14 spans bytes 56–59. Its second 2-byte frame is 58, 59, and sector 7 is not
			// filled with 0xFF, so those bytes keep their index values.
			Assert.Equal(new byte[] { 58, 59 }, storage.GetBlocks(14)[0][1].Bytes);
			var run = DublicateSectors.GetDublicateSectors(storage.Sectors, 2, 2, 4, 6, 10, 12);
			// With two blocks per sector, first blocks 2, 4 and 6 are sectors 1–3.
			Assert.Equal(new[] { 2, 4, 6 }, run.Select(s => s.Bloks[0].BlockNumber));
			Assert.Empty(DublicateSectors.GetDublicateSectors(storage.Sectors, 2, 2, 10, 12));
		}

		[Fact]
		public void Crc32_IsStandard_AndContinues()
		{
			var data = Encoding.ASCII.GetBytes("123456789");
			// 0xCBF43926 is the standard CRC-32 check value for "123456789".
			Assert.Equal(0xCBF43926u, Utils.CalcCRC32(0, data, 9));
			// Seeding with the CRC of the first 4 bytes and running over the other 5 must give the
			// same value as one pass.
			Assert.Equal(0xCBF43926u, Utils.CalcCRC32(Utils.CalcCRC32(0, data, 4), data.AsSpan(4), 5));
		}

		[Fact]
		public void Scsd_ParsesBothSeparators_AndComparesFourParts()
		{
			// Comma and dot are both accepted as separators, and the absent sixth part prints as
			// 0.
			var v = new Scsd("1,2.3.4.5");
			Assert.Equal("1.2.3.4.5.0", v.ToString());
			// The fifth and sixth parts differ (5.0 against 9.9) and the versions still match, so
			// only the first four take part. The next line shows that the fourth part counts.
			Assert.True(v.IsEqual(new Scsd(1, 2, 3, 4, 9, 9)));
			Assert.False(v.IsEqual(new Scsd("1.2.3.5")));
		}
	}
}
