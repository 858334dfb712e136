/*
 * Stands in for a connection. Each send is stored as a copy, and each receive dequeues the next
 * scripted reply. With the queue empty, a receive returns a connection error at once instead of
 * waiting. Connect and disconnect always succeed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CeUpgraderCommon;
using CSharpFunctionalExtensions;

namespace Protocols.Tests
{
	/// <summary>
	/// A channel that keeps what is sent and hands out the scripted replies one per receive.
	/// </summary>
	class ScriptedChannel : IConnectionLib
	{
		/// <summary>
		/// One copy per send, in order, so later changes to the caller's buffer do not show here.
		/// </summary>
		public readonly List<byte[]> Sent = new();
		/// <summary>
		/// Tests read the count left here to see how many replies were never consumed.
		/// </summary>
		public readonly Queue<byte[]> Replies = new();

		public ScriptedChannel(params byte[][] replies) : base(null)
		{
			foreach (var r in replies)
				Replies.Enqueue(r);
		}

		public override string Name => "Scripted";
		public override bool IsConnected => true;
		public override ConnectionLibSettings Settings { get; set; }
		public override Task<Result<bool, Error>> ConnectAsync(DeviceInfo deviceInfo, CancellationToken token) => Task.FromResult(Result.Success<bool, Error>(true));
		public override Task<Result<bool, Error>> DisconnectAsync(CancellationToken token) => Task.FromResult(Result.Success<bool, Error>(true));

		public override Task<Result<int, Error>> SendAsync(Memory<byte> buffer, CancellationToken token)
		{
			Sent.Add(buffer.ToArray());
			return Task.FromResult(Result.Success<int, Error>(buffer.Length));
		}

		/// <summary>
		/// The failure on an empty queue lets a test end a retry loop, or detect an unexpected
		/// extra read.
		/// </summary>
		public override Task<Result<Memory<byte>, Error>> ReceiveAsync(CancellationToken token) =>
			Task.FromResult(Replies.Count > 0
				? Result.Success<Memory<byte>, Error>(Replies.Dequeue())
				: Result.Failure<Memory<byte>, Error>(Error.ConnectionError("no reply scripted")));
	}
}
