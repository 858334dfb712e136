/*
 * Stands in for a real channel so a protocol library can be built without opening one: every call
 * completes at once with success, IsConnected is always true, receives yield an empty buffer and
 * sends report zero bytes written.
 */
using CeUpgraderCommon;
using CSharpFunctionalExtensions;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CeUpgrader.ConnectionStub
{
	/// <summary>
	/// Заглушка для инициализации библиотек протоколов без инициализации каналов
	/// </summary>
	internal class ConnectionLibStub : IConnectionLib
	{
		/// <summary>
		/// Holds a default settings object; nothing in the stub itself reads it.
		/// </summary>
		public override ConnectionLibSettings Settings { get; set; } = new ConnectionLibSettings();


		public ConnectionLibStub(ILogger logger) : base(logger)
		{
		}

		public override string Name => nameof(ConnectionLibStub);

		public override bool IsConnected => true;

		public override Task<Result<bool, Error>> ConnectAsync(DeviceInfo deviceInfo, CancellationToken token)
		{
			return Task.FromResult(Result.Success<bool,Error>(true));

		}

		public override Task<Result<bool, Error>> DisconnectAsync(CancellationToken token)
		{
			return Task.FromResult(Result.Success<bool, Error>(true));

		}

		public override Task<Result<Memory<byte>, Error>> ReceiveAsync(CancellationToken token)
		{
			// Memory<byte>.Empty comes back as a successful read, so a reader sees no data rather
			// than an error.
			return Task.FromResult(Result.Success<Memory<byte>, Error>(Memory<byte>.Empty));

		}

		public override Task<Result<int, Error>> SendAsync(Memory<byte> buffer, CancellationToken token)
		{
			return Task.FromResult(Result.Success<int, Error>(0));

		}
	}
}
