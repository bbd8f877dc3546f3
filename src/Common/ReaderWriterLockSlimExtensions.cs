/*
 * Lets a using block hold the write side of a ReaderWriterLockSlim: GetWriteLock enters the lock
 * and returns a struct whose Dispose leaves it.
 */
using System;
using System.Threading;

namespace Brarovo.Front.Api.TorvoNia.Common
{
    /// <summary>
    /// Provides addition methods for access control feature for ReaderWriterLockSlim.
    /// </summary>
    public static class ReaderWriterLockSlimExtensions
    {
        public struct WriteLock : IDisposable
        {
            private readonly ReaderWriterLockSlim gate;

            public WriteLock(ReaderWriterLockSlim gate)
            {
                if (gate == null) throw new ArgumentNullException("gate");

                this.gate = gate;
                gate.EnterWriteLock();
            }

            public void Dispose()
            {
                // Must run on the thread that entered, because ReaderWriterLockSlim ties write
                // ownership to that thread and throws otherwise.
                gate.ExitWriteLock();
            }
        }

        public static ReaderWriterLockSlimExtensions.WriteLock GetWriteLock(this ReaderWriterLockSlim lockSlim)
        {
            return new WriteLock(lockSlim);
        }
    }
}
