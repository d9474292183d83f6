/*
 * Wraps a Dictionary so several threads can use it at once. Every member takes a
 * ReaderWriterLockSlim, a read lock for lookups and counts and a write lock for changes, and
 * releases it in a finally block even when the inner call throws. Readers run alongside one
 * another but never alongside a writer. Keys, Values and enumeration hand out copies taken under
 * the read lock, so callers iterate without holding it. Each member locks only for its own call,
 * so a pair such as ContainsKey then the indexer is two separate steps, not one.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace RENRITIA.Library.Collections.Threaded
{
    /// <summary>
    /// Thread safe implementation of a generic dictionary.
    /// </summary>
    public class TDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    {
        /// <summary>
        /// Guards _MtDictionary; every access to the inner dictionary goes through this lock.
        /// </summary>
        private readonly ReaderWriterLockSlim _LockDictionary = new ReaderWriterLockSlim();

        private readonly Dictionary<TKey, TValue> _MtDictionary = new Dictionary<TKey, TValue>();

        public TValue this[TKey key]
        {
            get
            {
                _LockDictionary.EnterReadLock();
                try
                {
                    // Throws KeyNotFoundException when the key is absent; the finally still
                    // releases the read lock.
                    return _MtDictionary[key];
                }
                finally
                {
                    _LockDictionary.ExitReadLock();
                }
            }
            set
            {
                _LockDictionary.EnterWriteLock();
                try
                {
                    // Adds the key or overwrites its value, so setting an existing key replaces
                    // its value instead of throwing.
                    _MtDictionary[key] = value;
                }
                finally
                {
                    _LockDictionary.ExitWriteLock();
                }
            }
        }

        public bool ContainsKey(TKey key)
        {
            _LockDictionary.EnterReadLock();
            try
            {
                return _MtDictionary.ContainsKey(key);
            }
            finally
            {
                _LockDictionary.ExitReadLock();
            }
        }

        public bool Remove(TKey key)
        {
            _LockDictionary.EnterWriteLock();
            try
            {
                // False when the key was not present.
                return _MtDictionary.Remove(key);
            }
            finally
            {
                _LockDictionary.ExitWriteLock();
            }
        }

        public int Count
        {
            get
            {
                _LockDictionary.EnterReadLock();
                try
                {
                    return _MtDictionary.Count;
                }
                finally
                {
                    _LockDictionary.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// A copy of the keys, safe to enumerate while others change the dictionary.
        /// </summary>
        public List<TKey> Keys
        {
            get
            {
                _LockDictionary.EnterReadLock();
                try
                {
                    return new List<TKey>(_MtDictionary.Keys);
                }
                finally
                {
                    _LockDictionary.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// A copy of the values, safe to enumerate while others change the dictionary.
        /// </summary>
        public List<TValue> Values
        {
            get
            {
                _LockDictionary.EnterReadLock();
                try
                {
                    return new List<TValue>(_MtDictionary.Values);
                }
                finally
                {
                    _LockDictionary.ExitReadLock();
                }
            }
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            List<KeyValuePair<TKey, TValue>> list;
            _LockDictionary.EnterReadLock();
            try
            {
                // Snapshot of the pairs at this moment: later writes do not show in it, and
                // enumerating it cannot fail because the dictionary changed.
                list = new List<KeyValuePair<TKey, TValue>>(_MtDictionary);
            }
            finally
            {
                _LockDictionary.ExitReadLock();
            }
            return list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
