/*
 * Tests two frame layers. The coordinator layer builds requests, routes replies to data units and
 * parses each unit's body. The station layer wraps bodies with an address, a control byte and a
 * 0x33 shift. `Reply` builds coordinator frames whose length byte counts the whole frame and whose
 * checksum is the byte sum of the user bytes. `UpdateManager` splits a file into numbered
 * segments, and BCD firmware versions are read low byte first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GarmeZa;
using GarmeZa.CCO;
using GarmeZa.Enums;
using GarmeZa.STA;
using Xunit;

namespace Protocols.Tests
{
	public class GarmeZaTests
	{
		/// <summary>
		/// The cast keeps the sum modulo 256.
		/// </summary>
		static byte Sum(IEnumerable<byte> b) => (byte)b.Sum(x => x);

		// Coordinator reply: 68 length 83 info(6) AFN id body checksum 16.
		static byte[] Reply(byte afn, ushort fn, params byte[] body)
		{
			var user = new List<byte> { 0x83, 0, 0, 0, 0, 0, 1, afn };
			user.AddRange(BitConverter.GetBytes(CmdUtils.GetDataUnitId(fn)));
			user.AddRange(body);
			// Adding 5 covers 0x68, the two length bytes, the checksum and 0x16, so the length
			// byte is the whole frame's size.
			var frame = new List<byte> { 0x68, (byte)(user.Count + 5), 0 };
			frame.AddRange(user);
			frame.Add(Sum(user));
			frame.Add(0x16);
			return frame.ToArray();
		}

		static T Parse<T>(T unit, params byte[] body) where T : DataUnit
		{
			unit.ParseBytes(body);
			return unit;
		}

		[Fact]
		public void CcoRequestFrame_IsLaidOutWithLengthAndChecksum()
		{
			var frame = new UserData<NetworkTopology_10F21>(new NetworkTopology_10F21(1, 10), 7, null).GetRequestBytes();
			// 18 bytes give length 0x12. Sequence 7 sits in the last info byte, (1, 10) appear as
			// 01 00 and 0A, and 0x77 = 0x43 + 7 + 0x10 + 0x10 + 2 + 1 + 0x0A.
			Assert.Equal(new byte[] { 0x68, 0x12, 0x00, 0x43, 0, 0, 0, 0, 0, 7, 0x10, 0x10, 0x02, 0x01, 0x00, 0x0A, 0x77, 0x16 }, frame);
		}

		[Fact]
		public void CcoReplies_AreRouted_AndEachDataUnitParses()
		{
			var slaves = new UserData<NumberOfSlaveNodes_10F1>(new NumberOfSlaveNodes_10F1(), 1, null);
			// In body 5, 0, 0, 4, the last two bytes read little-endian give 0x0400 = 1024.
			Assert.Equal(1024, ((NumberOfSlaveNodes_10F1)slaves.ParseUserData(Reply(0x10, 1, 5, 0, 0, 4)).Value).MaxSlaveNodes);
			Assert.Equal(ErrorStatusWord.ChecksumError, ((Deny_00F2)slaves.ParseUserData(Reply(0, 2, 3)).Value).Error);
			// A reply whose function does not match the unit's yields an error string, not a
			// value.
			Assert.Equal("WRONG MSG: 10F2", slaves.ParseUserData(Reply(0x10, 2, 0)).Error);
			var rebuild = new UserData<StartNetworkRebuild_05F18>(new StartNetworkRebuild_05F18(), 1, null);
			// The last two bytes, 10, 0, give the 10-second wait.
			Assert.Equal(TimeSpan.FromSeconds(10), ((Confirm_00F01)rebuild.ParseUserData(Reply(0, 1, 0xFF, 0xFF, 0xFF, 0xFF, 10, 0)).Value).WaitTime);

			byte[] addr = { 1, 2, 3, 4, 5, 6 };
			// The six address bytes print in reverse order as hex.
			Assert.Equal("060504030201", Parse(new MasterNodeAddress_03F4(), addr.ToArray()).Address);
			var ver = Parse(new VersionCCO_3F1(), (byte)'A', (byte)'B', (byte)'C', (byte)'D', 0x15, 0x03, 0x24, 0x23, 0x01).Version;
			// Code bytes are reversed ('A','B' become "BA"), the date reads day 15, month 03, year
			// 24, and 0x23, 0x01 give 1.2.3.
			Assert.Equal(("BA", "DC", new DateTime(2024, 3, 15), "1.2.3"), (ver.ManufactureCode, ver.ChipCode, ver.VersionDate, ver.FirmwareVersion.ToString()));
			var route = Parse(new RouteRunningStatus_10F4(), 3, 0, 4, 0, 0, 0, 0, 0x80);
			Assert.Equal((true, true, 1024, WorkingStatusWord.IAPUpdating), (route.IsIdle, route.IsNetworkAccessing, (int)route.MaxSlaveNodes, route.WorkingStatusWord));
			// The bytes 1, 0, 1 are prepended before the address and two zero bytes follow it.
			Assert.Equal("060504030201", Parse(new SlaveNodeInfo_10F2(0, 1), addr.Prepend((byte)1).Prepend((byte)0).Prepend((byte)1).Concat(new byte[2]).ToArray()).Addresses[1]);
			var topo = Parse(new NetworkTopology_10F21(0, 1), new byte[] { 1, 0, 0, 0, 1 }.Concat(addr).Concat(new byte[] { 2, 0, 1, 0, 0x21 }).ToArray()).NodesInfo["060504030201"];
			Assert.Equal((NetworkTopology_10F21.NodeRole.PCO, 1, 2, 1), (topo.Role, (int)topo.NetworkLevel, (int)topo.NodeTEI, (int)topo.ProxyNodeTEI));
			Assert.Equal(60, Parse(new Unknow_10F31(0, 1), new byte[] { 1, 0, 0, 0, 1 }.Concat(addr).Concat(new byte[] { 60, 0 }).ToArray()).UnknowInfo["060504030201"]);
			Assert.Equal(5u, Parse(new FileTransfer_15F1(), 5, 0, 0, 0).ReceivedSegmentId);

			var sta = Parse(new QuerySTAInfo_10F104(0, 2), new byte[] { 2, 0, 2 }
				.Concat(addr).Concat(new byte[] { 0x23, 0x01, 0x15, 0x03, 0x24, (byte)'A', (byte)'B', (byte)'C', (byte)'D' })
				.Concat(new byte[] { 0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x45, 0x01, 0xAA, 0xBB, 0xCC, 0xDD, (byte)'X', 0x39, 0x30 }).ToArray());
			Assert.Equal(("060504030201", "BA", "1.2.3"), (sta.CCOVersion.Item1, sta.CCOVersion.Item2.ManufactureCode, sta.CCOVersion.Item2.FirmwareVersion.ToString()));
			var node = sta.NodesInfo["161514131211"];
			// 0x45, 0x01 give 1.4.5, the signature bytes are reversed, and 0x39, 0x30 read
			// little-endian are 0x3039 = 12345.
			Assert.Equal(("1.4.5", "DDCCBBAA", 'X', "12345"), (node.FirmwareVersion.ToString(), node.FirmwareSignature, node.FixedContent, node.ChipCode));
		}

		[Fact]
		public void File_IsSplitIntoSegments_WithTransferFrames()
		{
			var file = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
			var manager = new UpdateManager(file, 256, null);
			// 1000 bytes in 256-byte segments make three full segments plus a last one of 232
			// bytes (768 + 232 = 1000).
			Assert.Equal(4, manager.TotalSegments);
			Assert.Equal(FileID.ClearIAP, manager.ClearIAP().FileID);
			var first = manager.GetFrame(0, ModuleType.STABroadcast);
			Assert.Equal((FileID.UpgradeSTA, false, 256), (first.FileID, first.IsLastBlock, (int)first.LengthOfSegment));
			var last = manager.GetFrame(3, ModuleType.CCO).GetRequestBytes().ToArray();
			Assert.Equal(new byte[] { 3, 1, 0, 4, 0, 3, 0, 0, 0, 232, 0, 0 }, last[..12]);
			// Offset 11 overlaps the last byte checked above; it agrees because file[768] is
			// (byte)768 = 0.
			Assert.Equal(file[768..], last[11..]);

			var small = new UpdateManager(file[..10], 4, null);
			// 10 bytes in 4-byte segments give three segments, so the last one, index 2, holds
			// only 8 and 9.
			Assert.Equal(new byte[] { 3, 0, 2, 0, 2, 8, 9 }, small.GetSTAFrame(2).MessageBody());
		}

		// Checks the station frame around the body and returns the body as it was before the 0x33 shift.
		static byte[] StaBody(Memory<byte> frame, byte control, bool ckq)
		{
			var f = frame.ToArray();
			// Header: 0x68, address "1234" as 34 12 and four zero bytes, 0x68, control, then
			// length. Ten header bytes plus checksum and 0x16 make 12, hence f.Length − 12.
			Assert.Equal(new byte[] { 0x68, 0x34, 0x12, 0, 0, 0, 0, 0x68, control, (byte)(f.Length - 12) }, f[..10]);
			Assert.Equal((Sum(f[..^2]), (byte)0x16), (f[^2], f[^1]));
			return f[10..^2].Select(b => ckq ? b : (byte)(b - 0x33)).ToArray();
		}

		/// <summary>
		/// Replies carry control 0x91 and shifted bodies; their checksum byte is left 0.
		/// </summary>
		static byte[] StaReply(params byte[] body) =>
			new byte[] { 0x68, 0x34, 0x12, 0, 0, 0, 0, 0x68, 0x91, (byte)body.Length }.Concat(body.Select(b => (byte)(b + 0x33))).Concat(new byte[] { 0, 0x16 }).ToArray();

		[Fact]
		public void StaFrames_AreBuilt_AndRepliesParsed()
		{
			var gen = new STAFrameGenerator(null) { Address = "1234" };
			Assert.Equal(new byte[] { 1, 2, 0x54, 0x48 }, StaBody(gen.CreateMessage(new StartTheUpgrade()), 0x11, false));
			Assert.Equal(new byte[] { 0x43, 0x4B, 0x51, 0x0A }, StaBody(gen.CreateMessage(new ClearWhitelist()), 0, true));
			Assert.Equal(new byte[] { 0x43, 0x4B, 0x51, 0x05 }, StaBody(gen.CreateMessage(new CKQStartUpgrade()), 0, true));
			Assert.Equal(new byte[] { 0x43, 0x4B, 0x51, 0x06 }, StaBody(gen.CreateMessage(new CKQStopUpgrade()), 0, true));
			Assert.Equal(new byte[] { 0x4B, 0x23 }, StaBody(gen.CreateMessage(new ReadSTAVersion()), 1, true));
			// Count 2, then each address padded to six bytes and reversed: "1234" becomes 34 12 00
			// 00 00 00.
			Assert.Equal(new byte[] { 0x43, 0x4B, 0x51, 0x09, 2, 0x34, 0x12, 0, 0, 0, 0, 0x78, 0x56, 0, 0, 0, 0 },
				StaBody(gen.CreateMessage(new CKQAddWhitelist(new[] { "1234", "000000005678" })), 0, true));
			var transfer = new GarmeZa.STA.FileTransfer(new byte[] { 9, 8 }, 3, 1, null);
			// Segment 3 and 1 go out as two little-endian shorts, followed by length 2 and the
			// data 9, 8.
			Assert.Equal(new byte[] { 2, 2, 0x54, 0x48, 3, 0, 1, 0, 2, 9, 8 }, StaBody(gen.CreateMessage(transfer), 0x91, false));

			Assert.True(gen.ParseMessage(new StartTheUpgrade(), StaReply(1, 2, 0x54, 0x48)));
			// One differing last body byte is enough to reject the reply.
			Assert.False(gen.ParseMessage(new StartTheUpgrade(), StaReply(1, 2, 0x54, 0x49)));
			Assert.True(gen.ParseMessage(transfer, StaReply(2, 2, 0x54, 0x48, 7, 0)));
			// The reply's trailing 7, 0 set the block the station asks for next.
			Assert.Equal(7, transfer.RequestedBlock);
			// A version reply carrying a single data byte is rejected.
			Assert.False(gen.ParseMessage(new ReadSTAVersion(), StaReply(0x4B, 0x23, 1)));
		}

		[Fact]
		public void FirmwareVersion_ReadsBcdLowByteFirst_AndBecomesDeviceVersion()
		{
			// 0x23 gives minor 2 and patch 3, and 0x01 gives major 1.
			var v = new FirmwareVersion(new byte[] { 0x23, 0x01 });
			Assert.Equal((1, 2, "3"), (v.Major, v.Minor, v.Patch));
			// The device version adds a fourth part, 0.
			Assert.Equal("1.2.3.0", v.ToDeviceVersion().ToString());
		}
	}
}
