/*
 * Scope guards for a ReaderWriterLockSlim: each constructor enters the read or write lock and
 * Dispose exits it, so a using block releases the lock even when its body throws. Dispose belongs
 * on the thread that built the wrapper, since the lock is tied to the entering thread.
 */
using System;
using System.Threading;

namespace DownloadAgentUtilities
{
    public class ReaderLockAutoExitWrapper : IDisposable
    {
        protected ReaderWriterLockSlim RwLock { get; set; }

        public ReaderLockAutoExitWrapper(ReaderWriterLockSlim rwLock)
        {
            this.RwLock = rwLock;
            rwLock.EnterReadLock();
        }
        public void Dispose()
        {
            RwLock.ExitReadLock();
        }
    }

    public class WriterLockAutoExitWrapper : IDisposable
    {
        protected ReaderWriterLockSlim RwLock { get; set; }

        public WriterLockAutoExitWrapper(ReaderWriterLockSlim rwLock)
        {
            this.RwLock = rwLock;
            rwLock.EnterWriteLock();
        }
        public void Dispose()
        {
            RwLock.ExitWriteLock();
        }
    }

}
