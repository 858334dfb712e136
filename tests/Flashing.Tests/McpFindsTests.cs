using System;
using System.Linq;
using System.Threading.Tasks;
using CeUpgraderCommon;
using DeviceStandIn;
using Xunit;
using static Flashing.Tests.FlashHelpers;

namespace Flashing.Tests
{
	/// <summary>
	/// Faults of the "Device_MCP" plug-in (014), loaded by the program and talking to the MCP
	/// stand-in in-process. In FlashingTests' collection: 014's state is static, so these never
	/// run beside its MCP cases.
	/// </summary>
	[Collection("Device_MCP")]
	public class McpFindsTests
	{
		private static async Task<IDeviceLib> Initialized(byte[] data, int blockSize)
		{
			var mcp = Plugin("Device_MCP", new McpDevice { Address = 4660 }, McpImage(data), blockSize);
			await mcp.ConnectToDevice(new DeviceInfo { Settings = { ["mcpMac"] = 4660 } }, default);
			Assert.Equal(0, (await mcp.RequestInit(default)).Value);
			return mcp;
		}

		[Fact]
		public async Task McpMissedBlocksOfAWhole1024BlocksEndAtTheLastBlock()
		{
			// 1024 blocks exactly: the list must hold 5 alone, with nothing past block 1023.
			var mcp = await Initialized(Bytes(1024 * 128), 128);
			foreach (var block in Enumerable.Range(0, 1024).Where(b => b != 5))
				Assert.True((await mcp.RequestSendBlock(block, default)).IsSuccess);
			Assert.Equal(new[] { 5 }, (await mcp.RequestMissedBlocks(default)).Value);
		}

		[Fact]
		public async Task McpMissedBlockMapIsReadUpToTheLastBlock()
		{
			// The one extra byte makes a 1025th block of a single byte. It is sent, so it must not
			// show up as missed.
			var mcp = await Initialized(Bytes(1024 * 128 + 1), 128);
			foreach (var block in Enumerable.Range(0, 1025).Where(b => b != 5))
				Assert.True((await mcp.RequestSendBlock(block, default)).IsSuccess);
			Assert.Equal(new[] { 5 }, (await mcp.RequestMissedBlocks(default)).Value);
		}

		[Fact]
		public async Task McpSendsTheShortLastBlockOfAnImageNearItsBuffer()
		{
			// McpImage adds its 54-byte header, so the image is 1048500 bytes. At 512 per block
			// that is 2048 blocks, and index 2047 is the last, short one.
			var mcp = await Initialized(Bytes(1048500 - 54), 512);
			Assert.True((await mcp.RequestSendBlock(2047, default)).IsSuccess);
		}

		[Fact]
		public void McpRefusesAnImageTooLargeForItsBuffer()
		{
			var factory = FlashHelpers.Program.Value.DynamicLibStorage.DeviceFactory;
			// Built by hand rather than with Plugin, because Plugin asserts that LoadContainer
			// succeeds.
			var mcp = (IDeviceLib)Activator.CreateInstance(factory.GetLibType("Device_MCP").Value, new StandInChannel(new McpDevice()), null);
			// 1 << 20 data bytes plus the header is larger than the 1048500-byte image accepted
			// above.
			Assert.True(mcp.LoadContainer(new FirmwareContainer { FirmwareBytesMemory = McpImage(Bytes(1 << 20)), BlockSize = 128 }).IsFailure);
		}

		/// <summary>Keeps the requests it gets; answers none in NNCL framing.</summary>
		private class NnclMcpDevice : McpDevice
		{
			/// <summary>
			/// Only the latest request is kept, unslipped; each new request overwrites it.
			/// </summary>
			public byte[] Request;

			protected override byte[] Reply(byte[] request)
			{
				Request = Unslip(request);
				return base.Reply(request);
			}
		}

		[Fact]
		public async Task McpNnclChecksumCoversTheWholeWrappedPacket()
		{
			var device = new NnclMcpDevice { Address = 4660 };
			var mcp = Plugin("Device_MCP", device, McpImage(Bytes(256)), 128);
			var settings = mcp.Settings;
			// Set through reflection because the settings type belongs to the plug-in the program
			// loaded. The object is then assigned back through the Settings setter.
			settings.GetType().GetProperty("NeedNNCL").SetValue(settings, true);
			mcp.Settings = settings;
			// The result is not checked; only the request this call sends is used.
			await mcp.RequestVersion(default);
			var wrapped = device.Request;
			// CRC-16 seeded with 0xFFFF over every byte but the last two must equal those two
			// bytes read high byte first.
			Assert.Equal(StandInDevice.Crc16(wrapped.AsSpan(0, wrapped.Length - 2), 0xFFFF), wrapped[^2] << 8 | wrapped[^1]);
		}
	}
}
