/*
 * Wraps a device connection channel. Connect, send and disconnect pass straight through to the
 * channel, while receiving adds a time limit and decoding. Receive waits at most Timeout for one
 * buffer and records when the wait ended. A cancelled wait becomes a timeout error and any
 * exception becomes a connection error. Otherwise AppendReply decodes the bytes as T and merges
 * them into the reply already held in the ReceiveParameters. A zero Timeout, which is the default,
 * cancels the wait at once, so set it before calling Receive.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CeUpgraderCommon;
using CSharpFunctionalExtensions;
using Gurux.Common;

namespace CeUpgrSpds2.Dlms
{
    public class UpgraderMedia
    {
        private readonly IConnectionLib _channel;
        public bool IsConnected => _channel.IsConnected;

        public DateTime LastExchangeTime { get; private set; }
        public TimeSpan Timeout { get; set; }
        public UpgraderMedia(IConnectionLib connection)
        {
            this._channel = connection;
        }

        public Task<Result<bool, Error>> ConnectAsync(DeviceInfo deviceInfo, CancellationToken token)
        {
            return _channel.ConnectAsync(deviceInfo, token);
        }

        public Task<Result<int, Error>> SendAsync(Memory<byte> buffer, CancellationToken token)
        {
            return _channel.SendAsync(buffer, token);
        }
        public async Task<Result<ReceiveParameters<T>, Error>> Receive<T>(ReceiveParameters<T> args, CancellationToken token)
        {
            try
            {
                // The local source expires after Timeout, and the registration also cancels it
                // when the caller's token fires. Both are disposed so the callback does not
                // outlive the call.
                using var cts = new CancellationTokenSource(Timeout);
                using var registration = token.Register(() => cts.Cancel());
                var responseBuffer = await _channel.ReceiveAsync(cts.Token);
                // This is set before the failure check, so it also marks receives that failed or
                // timed out.
                LastExchangeTime = DateTime.Now;
                if (responseBuffer.IsFailure)
                {
                    // Only the local source is checked, so a cancellation by the caller is also
                    // reported as a timeout rather than as the channel's error.
                    if (cts.IsCancellationRequested)
                        return Error.Timeout();
                    else
                        return responseBuffer.Error;
                }
                AppendReply(responseBuffer.Value.ToArray(), args);
                return args;
            }
            catch (Exception e)
            {
                return Error.ConnectionError(e.Message, null);
            }
        }
        public static void AppendReply<T>(byte[] buffer, ReceiveParameters<T> args)
        {
            var decoded = GXCommon.ByteArrayToObject(buffer, typeof(T), out int index);
            // The first decoded chunk becomes the reply as it is. Later chunks are merged onto it
            // below.
            if (args.Reply == null)
            {
                args.Reply = (T)decoded;
                return;
            }
            if (args.Reply is Array)
            {
                var baseArray = args.Reply as Array;
                var readedArray = decoded switch
                {
                    Array z => z,
                    _ => throw new ArgumentException()
                };
                int length = baseArray.Length + readedArray.Length;
                // Arrays are joined into a new T sized to hold both. For example, a 10-element
                // reply plus a 4-element chunk yields 14 elements, with the old ones first.
                var dst = (Array)Activator.CreateInstance(typeof(T), new object[] { length });
                Array.Copy(baseArray, dst, baseArray.Length);
                Array.Copy(readedArray, 0, dst, baseArray.Length, readedArray.Length);
                args.Reply = (T)(object)dst;
                return;
            }
#pragma warning disable 253
            // Strings are concatenated in arrival order. A reply of any other type keeps its first
            // decoded value.
            if (args.Reply is string)
            {
                decoded = (args.Reply as string) + (string)(decoded);
                args.Reply = (T)(decoded);
                return;
            }
#pragma warning restore 253
        }

        public Task<Result<bool, Error>> DisconnectAsync(CancellationToken token)
        {
            return _channel.DisconnectAsync(token);
        }
    }
}
