/*
 * Groups a stream, a byte count and a cancellation token for one read.
 */
namespace CeUpgrChannelRS232;

using System.IO;
using System.Threading;

internal class AsyncState
{
    internal int    Read   { get; set; }
    internal Stream Stream { get; set; }

    internal CancellationToken Token { get; set; }
}
