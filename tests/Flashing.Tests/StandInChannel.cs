using System;
using System.Threading;
using System.Threading.Tasks;
using CeUpgraderCommon;
using CSharpFunctionalExtensions;
using DeviceStandIn;

namespace Flashing.Tests
{
	/// <summary>
	/// Channel that hands each request to a stand-in device in-process; no reply waits until the
	/// plug-in's timeout.
	/// </summary>
	internal class StandInChannel : IConnectionLib
	{
		private readonly StandInDevice _device;
		/// <summary>
		/// At most one pending reply; a second send before a receive replaces it.
		/// </summary>
		private byte[] _reply;

		public StandInChannel(StandInDevice device) : base(null)
		{
			_device = device;
		}

		public override string Name => "stand-in";
		public override bool IsConnected => true;
		public override ConnectionLibSettings Settings { get; set; }

		public override Task<Result<bool, Error>> ConnectAsync(DeviceInfo deviceInfo, CancellationToken token)
			=> Task.FromResult(Result.Success<bool, Error>(true));

		public override Task<Result<bool, Error>> DisconnectAsync(CancellationToken token)
			=> Task.FromResult(Result.Success<bool, Error>(true));

		public override Task<Result<int, Error>> SendAsync(Memory<byte> buffer, CancellationToken token)
		{
			// A null from Handle leaves nothing to receive.
			_reply = _device.Handle(buffer.ToArray());
			return Task.FromResult(Result.Success<int, Error>(buffer.Length));
		}

		public override async Task<Result<Memory<byte>, Error>> ReceiveAsync(CancellationToken token)
		{
			if (_reply == null)
			{
				// ContinueWith swallows the cancellation, so a cancelled token ends in a Timeout
				// error rather than an exception. Without a cancel, this wait never ends.
				await Task.Delay(Timeout.Infinite, token).ContinueWith(_ => { });
				return Error.Timeout();
			}
			Memory<byte> reply = _reply;
			// Cleared so that each reply is received only once.
			_reply = null;
			return reply;
		}
	}
}
