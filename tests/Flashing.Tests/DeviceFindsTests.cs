using System.Collections.Generic;
using System.Threading.Tasks;
using CeUpgrader;
using CeUpgrader.Models;
using CeUpgraderCommon;
using DeviceStandIn;
using Xunit;
using static Flashing.Tests.FlashHelpers;

namespace Flashing.Tests
{
	/// <summary>
	/// The core's Device steps on a device plug-in loaded by the program, talking to a stand-in.
	/// </summary>
	public class DeviceFindsTests
	{
		[Fact]
		public async Task VersionAfterApplyNotTheContainersIsAFailure()
		{
			// The stand-in still reports 1.0.0.0, the container holds 5.2.0.2.
			var standIn = new M2Device();
			var plugin = Plugin("CE838 M2", standIn, M2Image(Bytes(128)), 64);
			var state = new DeviceState { Name = "m2", Settings = new Dictionary<string, object> { ["isUART"] = false } };
			var device = new Device(state, new StandInChannel(standIn), plugin, FlashHelpers.Program.Value.LoggerFactory.CreateLogger(""));

			var result = await device.AskVersionAfterApply(new DeviceVersion("5", "2", "0", "2"), default);
			Assert.True(result.IsFailure);
			Assert.Equal(ErrorsStateEnum.NotApply, state.ErrorsState);
		}
	}
}
