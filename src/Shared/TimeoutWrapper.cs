using System;
using System.Threading;

namespace Intel.Cysafen.Dppa.Shared
{
    internal class TimeoutWrapper
    {
        /// <summary>
        /// Idles for the given seconds, so the system settles before a benchmark.
        /// </summary>
        internal void Run(int seconds)
        {
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
        }
    }
}
