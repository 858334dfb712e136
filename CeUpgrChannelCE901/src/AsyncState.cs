using System.IO;

namespace CeUpgrChannelCE901
{
    /// <summary>
    /// Carries the stream into the read callback, and brings back the number of bytes read.
    /// </summary>
    internal class AsyncState
    {
        internal int Read { get; set; }
        internal Stream Stream { get; set; }
    }
}
