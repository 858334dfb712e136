using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CeUpgrader;
using CeUpgrader.Models;
using CeUpgraderCommon;
using DeviceStandIn;
using Newtonsoft.Json;
using Xunit;
using static Flashing.Tests.FlashHelpers;

namespace Flashing.Tests
{
	/// <summary>
	/// Each device plug-in, loaded from Devices/ by the program, flashes a stand-in device through
	/// Flasher / SessionFlasher / Device over the TcpIpDirect channel; one block is dropped by the
	/// device so the missed-block round runs. Then plug-in faults, talking to the stand-in
	/// in-process. One class: the tests share the current directory, the Sessions database and
	/// 014's static state (with McpFindsTests, in one collection).
	/// </summary>
	[Collection("Device_MCP")]
	public class FlashingTests
	{
		[Fact]
		public async Task CoordinatorIsFlashed()
		{
			var firmware = Bytes(300);
			var device = new CoordinatorDevice { Version = "1.0.0.0", VersionAfterUpdate = "2.3.4.5" };
			await Flash(device, "CE838 Coordinator", firmware, 128, "2.3.4.5", new Dictionary<string, object>());
			Assert.Equal(firmware, device.Image);
		}

		[Fact]
		public async Task M1IsFlashed()
		{
			var data = Bytes(512);
			var vectors = Bytes(112);
			var device = new M1Device { Version = "1.2.3.0", VersionAfterUpdate = "1.3.0.0", Address = 123456789 };
			await Flash(device, "CE838 M1", M1Hex(data, vectors), 256, "1.3.0.0",
				new Dictionary<string, object> { ["IECAddress"] = "123456789" });
			Assert.Equal(vectors.Concat(data), device.Image);
		}

		[Fact]
		public async Task M2IsFlashed()
		{
			var data = Bytes(128);
			var device = new M2Device { Version = "5.1.0.2" };
			await Flash(device, "CE838 M2", M2Image(data), 64, "5.2.0.2", new Dictionary<string, object> { ["isUART"] = false });
			Assert.Equal(data, device.Image);
		}

		[Fact]
		public async Task McpIsFlashed()
		{
			var data = Bytes(256);
			var device = new McpDevice { Version = "3.1.7.9", Address = 4660 };
			await Flash(device, "Device_MCP", McpImage(data), 128, "3.2.8.9",
				new Dictionary<string, object> { ["mcpMac"] = 4660 });
			Assert.Equal(data, device.Image);
		}

		[Fact]
		public async Task M2DeferredApplyTakesSeconds()
		{
			// 128 bytes in 64-byte blocks gives exactly blocks 0 and 1, so the image is complete
			// before the apply.
			var m2 = Plugin("CE838 M2", new M2Device { Version = "5.1.0.2" }, M2Image(Bytes(128)), 64);
			Assert.Equal(0, (await m2.RequestInit(default)).Value);
			Assert.True((await m2.RequestSendBlock(0, default)).IsSuccess);
			Assert.True((await m2.RequestSendBlock(1, default)).IsSuccess);
			Assert.True((await m2.RequestApply(TimeSpan.FromSeconds(1), default)).IsSuccess);
			await Task.Delay(1500);
			Assert.Equal("5.2.0.2", (await m2.RequestVersion(default)).Value.ToString());
		}

		[Fact]
		public async Task McpAppliesAfterAnEarlierApplyError()
		{
			var mcp = Plugin("Device_MCP", new McpDevice { Address = 4660 }, McpImage(Bytes(256)), 128);
			await mcp.ConnectToDevice(new DeviceInfo { Settings = { ["mcpMac"] = 4660 } }, default);
			Assert.Equal(0, (await mcp.RequestInit(default)).Value);
			Assert.True((await mcp.RequestSendBlock(0, default)).IsSuccess);
			// 256 bytes at 128 per block makes two blocks; with only block 0 sent, this apply must
			// fail.
			Assert.True((await mcp.RequestApply(TimeSpan.Zero, default)).IsFailure);
			Assert.True((await mcp.RequestSendBlock(1, default)).IsSuccess);
			// With the image now whole, the earlier failed apply must not stop this one from
			// succeeding.
			Assert.True((await mcp.RequestApply(TimeSpan.Zero, default)).IsSuccess);
		}

		[Fact]
		public async Task McpReadsAMissedBlockMapOfExactly128Bytes()
		{
			// 1024 × 128 bytes at 128 per block is exactly 1024 blocks, the size the test name
			// ties to a 128-byte map.
			var mcp = Plugin("Device_MCP", new McpDevice { Address = 4660 }, McpImage(Bytes(1024 * 128)), 128);
			await mcp.ConnectToDevice(new DeviceInfo { Settings = { ["mcpMac"] = 4660 } }, default);
			Assert.Equal(0, (await mcp.RequestInit(default)).Value);
			foreach (var block in Enumerable.Range(0, 1024).Where(b => b != 5))
				Assert.True((await mcp.RequestSendBlock(block, default)).IsSuccess);
			var missed = await mcp.RequestMissedBlocks(default);
			Assert.True(missed.IsSuccess);
			// Only the first missed block is checked here. McpFindsTests compares the whole list.
			Assert.Equal(5, missed.Value.First());
		}

	}
}
