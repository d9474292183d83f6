/*
 * Wraps a Queue behind a ReaderWriterLockSlim so threads can add and take items at once: a write
 * lock for Enqueue and TryDequeue, a read lock for Count and enumeration. TryDequeue checks for an
 * item and removes it under the same lock, so two callers never both get the last item.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace RENRITIA.Library.Collections.Threaded
{
    /// <summary>
    /// Thread safe implementation of a generic queue.
    /// </summary>
    public class TQueue<T> : IEnumerable<T>
    {
        private readonly ReaderWriterLockSlim _LockQueue = new ReaderWriterLockSlim();

        private readonly Queue<T> _MtQueue = new Queue<T>();

        public void Enqueue(T item)
        {
            _LockQueue.EnterWriteLock();
            try
            {
                _MtQueue.Enqueue(item);
            }
            finally
            {
                _LockQueue.ExitWriteLock();
            }
        }

        /// <summary>
        /// Takes the first item off the queue.
        /// </summary>
        /// <returns>false when the queue is empty</returns>
        public bool TryDequeue(out T item)
        {
            // A write lock, not a read lock, because taking an item changes the queue.
            _LockQueue.EnterWriteLock();
            try
            {
                // Sets the out value first so callers get default(T) on the empty path.
                item = default(T);
                if (_MtQueue.Count == 0)
                    return false;
                item = _MtQueue.Dequeue();
                return true;
            }
            finally
            {
                _LockQueue.ExitWriteLock();
            }
        }

        public int Count
        {
            get
            {
                _LockQueue.EnterReadLock();
                try
                {
                    return _MtQueue.Count;
                }
                finally
                {
                    _LockQueue.ExitReadLock();
                }
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            List<T> list;
            _LockQueue.EnterReadLock();
            try
            {
                // Copy in queue order, head first; iterating it removes nothing, and later changes
                // don't show in it.
                list = new List<T>(_MtQueue);
            }
            finally
            {
                _LockQueue.ExitReadLock();
            }
            return list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
