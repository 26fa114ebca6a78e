using System;

namespace Brinevex.Pos.Core
{
    /// <summary>
    /// Runs document writes one at a time, in the order they arrive. A call returns once its write has run,
    /// and an exception of the write reaches the caller.
    /// </summary>
    public static class OperationQueue
    {
        private static readonly object sync = new object();

        public static void Enqueue(Action operation)
        {
            lock (sync)
            {
                operation();
            }
        }
    }
}
