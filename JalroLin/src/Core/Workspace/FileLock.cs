using System;
using System.IO;
using System.Threading;

namespace JalroLin.Core.Workspace
{
    /// <summary>
    /// Exclusive advisory lock on a lock file (share=none) for writers that may run in parallel
    /// processes; readers do not lock. Retries with a short sleep until a timeout, then gives up
    /// with an IOException.
    /// </summary>
    public sealed class FileLock : IDisposable
    {
        private readonly FileStream _fs;

        private FileLock(FileStream fs) { _fs = fs; }

        public static FileLock Acquire(string lockPath, TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            // Seeding from thread id and tick count spreads retries out, so waiters started
            // together do not retry in lockstep.
            var jitter = new Random(Thread.CurrentThread.ManagedThreadId ^ Environment.TickCount);
            while (true)
            {
                // FileShare.None keeps a second open from succeeding while this one lives; the
                // file is never deleted, so only the open handle counts as the lock.
                try { return new FileLock(new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)); }
                catch (IOException) when (DateTime.UtcNow < deadline) { Thread.Sleep(5 + jitter.Next(20)); }
            }
        }

        /// <summary>
        /// Disposing releases the lock; a FileLock not disposed holds it until its process ends.
        /// </summary>
        public void Dispose() { _fs.Dispose(); }
    }
}
