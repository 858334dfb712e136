/*
 * Bundles a reset event, a cancellation token and a reply buffer that starts empty into one
 * object.
 */
using System;
using System.Threading;

namespace CeUpgrChannel838
{
    public class StateObject
    {
        public ManualResetEventSlim ResetEvent { get; set; }
        public CancellationToken Token { get; set; }
        public Memory<byte> ResultBuffer { get; set; } = Memory<byte>.Empty;
    }
}
