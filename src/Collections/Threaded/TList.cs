/*
 * Wraps a List<T> behind one ReaderWriterLockSlim so several threads can share it. BinarySearch,
 * the Find and IndexOf families, Contains, Count and the copy methods take the read lock and can
 * run together, while every member that changes contents, order or capacity takes the exclusive
 * write lock. Each wrapper call is atomic on its own, but a sequence such as reading Count and
 * then indexing is not, so compound steps need a single method such as AddIfNotExist. Enumeration
 * works on a copy taken under the read lock, so callers can loop without holding the lock. Dispose
 * marks the instance disposed and releases the lock, while the finalizer only sets the flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;

namespace RENRITIA.Library.Collections.Threaded
{
    /// <summary>
    /// Thread safe implementation of a generic list.
    /// </summary>
    /// <typeparam name="T">The type we want to track.</typeparam>
    public class TList<T> : ICollection<T>
    {
        /// <summary>
        /// Reader Writer Log for the underlying list.
        /// </summary>
        private readonly ReaderWriterLockSlim _LockList = new ReaderWriterLockSlim();

        /// <summary>
        /// Underlying list.
        /// </summary>
        private readonly List<T> _List;

        /// <summary>
        ///     Private variable to know if this object has been disposed.
        /// </summary>
        private int _Disposed;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public TList()
        {
            // The lock field is initialized before any constructor body runs, so each constructor
            // only has to create the backing list; nothing is shared yet, so no locking is needed
            // here.
            _List = new List<T>();
        }

        /// <summary>
        /// Constructor with capacity.
        /// </summary>
        /// <param name="capacity">The capacity.</param>
        public TList(int capacity)
        {
            // A negative capacity makes List<T> throw ArgumentOutOfRangeException; capacity is
            // only the starting allocation, so a capacity of 100 lets 100 Adds run without
            // regrowing, and Count still starts at 0.
            _List = new List<T>(capacity);
        }

        /// <summary>
        /// Constructor using the contents of the passed collection.
        /// </summary>
        /// <param name="collection">The source collection.</param>
        public TList(IEnumerable<T> collection)
        {
            // The items are copied once, so later changes to the source collection do not show up
            // here; a null collection makes List<T> throw ArgumentNullException.
            _List = new List<T>(collection);
        }

        /// <summary>
        /// Collection enumerator.
        /// </summary>
        /// <returns>An IEnumerator.</returns>
        public IEnumerator<T> GetEnumerator()
        {
            // EnterReadLock sits outside the try so that, if entering fails, the finally never
            // exits a lock that was not taken. Because this is an iterator, this line runs on the
            // first MoveNext, not when GetEnumerator is called, so the snapshot reflects the list
            // at that moment.
            _LockList.EnterReadLock();
            List<T> list;
            try
            {
                // Copying under the read lock gives a snapshot: with three items and a writer
                // adding a fourth after this copy, the loop still yields exactly three.
                list = new List<T>(_List);
            }
            finally
            {
                _LockList.ExitReadLock();
            }

            // Items are yielded after the lock is released, so the caller's loop body never runs
            // while the lock is held; code inside the loop can call Add or Remove on this list
            // without re-entering the lock, and such changes do not affect the current loop.
            foreach (T item in list)
            {
                yield return item;
            }
            
        }
        /// <summary>
        /// The non-generic path repeats the same copy-then-yield steps, so foreach over the
        /// IEnumerable interface gets the same snapshot behavior.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            _LockList.EnterReadLock();
            List<T> list;
            try
            {
                list = new List<T>(_List);
            }
            finally
            {
                _LockList.ExitReadLock();
            }

            foreach (T item in list)
            {
                yield return item;
            }

        }


        /// <summary>
        /// <para>Handle Disposal properly without locking anything.</para>
        ///
        /// <para>dispose the instance.</para>
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization after a full dispose stops the finalizer from running
            // Dispose(false) later.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// <para>Handle Disposal properly without locking anything.</para>
        ///
        /// <p>if disposing is false dispose is being called from the finalizer</p>
        ///
        /// <p>Careful not to lock anything here as this method is called from the
        /// finalizer = You will cause super fun and hard to find problems.</p>
        /// </summary>
        /// <param name="disposing">true if we are being called from dispose.</param>
        private void Dispose(bool disposing)
        {
            // check to see if another thread is running this request
            if (Disposed)
            { // yes just exit quick!
                // A second call, from Dispose or the finalizer, returns here without touching the
                // lock again.
                return;
            }
            // No so dispose
            Disposed = true;
            // Only an explicit Dispose releases the lock; from the finalizer disposing is false
            // and the lock object is left alone, since managed objects may already have been
            // finalized at that point.
            if (disposing)
            {
                _LockList.Dispose();
            }
        }

        /// <summary>
        ///     Finalizer.
        /// </summary>
        ~TList()
        {
            // Passing false keeps the finalizer away from managed objects, including the lock.
            Dispose(false);
        }

        /// <summary>
        /// Get or set the disposed flag in a semi-thread safe mode.
        /// </summary>
        private bool Disposed
        {
            get
            {
                // 1 means disposed and 0 means not; VolatileRead makes each read see the latest
                // written value rather than a cached one.
                return Thread.VolatileRead(ref _Disposed) == 1;
            }
            set
            {
                // true is stored as 1 and false as 0, matching the getter's comparison with 1.
                Thread.VolatileWrite(ref _Disposed, (value) ? 1 : 0);
            }
        }

        #region -- IList<T> Wapper --------------------------------------------

        /// <inheritdoc cref="List{T}" />
        public void Add(T item)
        {
            // The write lock waits until all current readers and any writer have left and blocks
            // new ones, so Add never runs during a search or a copy.
            _LockList.EnterWriteLock();
            try
            {
                _List.Add(item);
            }
            finally
            {
                _LockList.ExitWriteLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public void AddRange(IEnumerable<T> collection)
        {
            _LockList.EnterWriteLock();
            try
            {
                // The whole range is added under one write lock, so readers see either none or all
                // of the new items. The collection must not be this same list: reading it would
                // take the read lock while this thread holds the write lock, and the lock, created
                // without recursion support, throws LockRecursionException.
                _List.AddRange(collection);
            }
            finally
            {
                _LockList.ExitWriteLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public bool AddIfNotExist(T item)
        {
            _LockList.EnterWriteLock();
            try
            {
                // Check and add run under the same write lock, so two threads adding the same
                // value at once cannot both see it missing: one gets true and the item is stored
                // once, the other gets false. Contains uses the default equality comparer and
                // scans the whole list.
                if (_List.Contains(item))
                {
                    return false;
                }
                _List.Add(item);
                return true;
            }
            finally
            {
                _LockList.ExitWriteLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public ReadOnlyCollection<T> AsReadOnly()
        {
            _LockList.EnterReadLock();
            try
            {
                // The copy is wrapped, not the live list, so the returned read-only view never
                // changes as this list does and can be read without any lock.
                return new List<T>(_List).AsReadOnly();
            }
            finally
            {
                _LockList.ExitReadLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public int BinarySearch(T item)
        {
            _LockList.EnterReadLock();
            try
            {
                // BinarySearch needs the list sorted by the same ordering; a Sort and a later call
                // here are two separate lock holds, so an Add or Insert in between can leave the
                // list unsorted and the result meaningless. Without a match it returns the bitwise
                // complement of the insertion point, for example ~2, which is -3, when the item
                // belongs at index 2.
                return _List.BinarySearch(item);
            }
            finally
            {
                _LockList.ExitReadLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public int BinarySearch(T item, IComparer<T> comparer)
        {
            _LockList.EnterReadLock();
            try
            {
                return _List.BinarySearch(item, comparer);
            }
            finally
            {
                _LockList.ExitReadLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public int BinarySearch(int index, int count, T item, IComparer<T> comparer)
        {
            _LockList.EnterReadLock();
            try
            {
                // index and count must describe a range inside the list, or List<T> throws
                // ArgumentOutOfRangeException or ArgumentException.
                return _List.BinarySearch(index, count, item, comparer);
            }
            finally
            {
                _LockList.ExitReadLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public int Capacity
        {
            get
            {
                _LockList.EnterReadLock();
                try
                {
                    // Capacity is read under the read lock since an Add on another thread can grow
                    // it at any time.
                    return _List.Capacity;
                }
                finally
                {
                    _LockList.ExitReadLock();
                }
            }
            set
            {
                _LockList.EnterWriteLock();
                try
                {
                    // A value below Count makes List<T> throw ArgumentOutOfRangeException; the
                    // write lock keeps Count from changing between that check and the
                    // reallocation.
                    _List.Capacity = value;
                }
                finally
                {
                    _LockList.ExitWriteLock();
                }
            }
        }

        /// <inheritdoc cref="List{T}" />
        public void Clear()
        {
            _LockList.EnterWriteLock();
            try
            {
                _List.Clear();
            }
            finally
            {
                _LockList.ExitWriteLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public bool Contains(T item)
        {
            _LockList.EnterReadLock();
            try
            {
                // The answer can be out of date once the lock is released; Contains followed by
                // Add is two steps, whereas AddIfNotExist does both under one lock.
                return _List.Contains(item);
            }
            finally
            {
                _LockList.ExitReadLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public List<TOutput> ConvertAll<TOutput>(Converter<T, TOutput> converter)
        {
            _LockList.EnterReadLock();
            try
            {
                // The converter runs on each item while the read lock is held and must not call
                // back into this list on the same thread, or the non-recursive lock throws
                // LockRecursionException; the result is a new list the caller owns.
                return _List.ConvertAll(converter);
            }
            finally
            {
                _LockList.ExitReadLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public void CopyTo(T[] array, int arrayIndex)
        {
            _LockList.EnterReadLock();
            try
            {
                // The array must have room for Count items from arrayIndex on; Count can change
                // between a caller's earlier read of it and this call, so an array sized from that
                // value may be too small.
                _List.CopyTo(array, arrayIndex);
            }
            finally
            {
                _LockList.ExitReadLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public int Count
        {
            get
            {
                _LockList.EnterReadLock();
                try
                {
                    // The count is exact only while the lock is held; by the time the caller uses
                    // it, another thread may have added or removed items.
                    return _List.Count;
                }
                finally
                {
                    _LockList.ExitReadLock();
                }
            }
        }

        /// <inheritdoc cref="List{T}" />
        public bool Exists(Predicate<T> match)
        {
            _LockList.EnterReadLock();
            try
            {
                return _List.Exists(match);
            }
            finally
            {
                _LockList.ExitReadLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public T Find(Predicate<T> match)
        {
            _LockList.EnterReadLock();
            try
            {
                // With no match Find returns default(T), which for value types cannot be told
                // apart from a stored default item; FindIndex returns -1 instead.
                return _List.Find(match);
            }
            finally
            {
                _LockList.ExitReadLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public List<T> FindAll(Predicate<T> match)
        {
            _LockList.EnterReadLock();
            try
            {
                // FindAll returns a new list, so the caller can keep and change the result without
                // any locking.
                return _List.FindAll(match);
            }
            finally
            {
                _LockList.ExitReadLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public int FindIndex(Predicate<T> match)
        {
            _LockList.EnterReadLock();
            try
            {
                return _List.FindIndex(match);
            }
            finally
            {
                _LockList.ExitReadLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public int FindIndex(int startIndex, Predicate<T> match)
        {
            _LockList.EnterReadLock();
            try
            {
                return _List.FindIndex(startIndex, match);
            }
            finally
            {
                _LockList.ExitReadLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public int FindIndex(int startIndex, int count, Predicate<T> match)
        {
            _LockList.EnterReadLock();
            try
            {
                // startIndex and count limit the search to a window: startIndex 2 with count 3
                // tests indexes 2, 3 and 4.
                return _List.FindIndex(startIndex, count, match);
            }
            finally
            {
                _LockList.ExitReadLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public T FindLast(Predicate<T> match)
        {
            _LockList.EnterReadLock();
            try
            {
                return _List.FindLast(match);
            }
            finally
            {
                _LockList.ExitReadLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public int FindLastIndex(Predicate<T> match)
        {
            _LockList.EnterReadLock();
            try
            {
                return _List.FindLastIndex(match);
            }
            finally
            {
                _LockList.ExitReadLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public int FindLastIndex(int startIndex, Predicate<T> match)
        {
            _LockList.EnterReadLock();
            try
            {
                return _List.FindLastIndex(startIndex, match);
            }
            finally
            {
                _LockList.ExitReadLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public int FindLastIndex(int startIndex, int count, Predicate<T> match)
        {
            _LockList.EnterReadLock();
            try
            {
                // FindLastIndex searches backward from startIndex over count items, so startIndex
                // 5 with count 3 tests indexes 5, 4 and 3.
                return _List.FindLastIndex(startIndex, count, match);
            }
            finally
            {
                _LockList.ExitReadLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public void ForEach(Action<T> action)
        {
            _LockList.EnterWriteLock();
            try
            {
                // ForEach holds the write lock, so no reader or writer runs while the action is
                // applied; the action must not call any member of this list on the same thread, or
                // the lock throws LockRecursionException.
                _List.ForEach(action);
            }
            finally
            {
                _LockList.ExitWriteLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public List<T> GetRange(int index, int count)
        {
            _LockList.EnterReadLock();
            try
            {
                // GetRange returns a separate shallow copy; with five items, index 1 and count 3
                // gives items 1, 2 and 3.
                return _List.GetRange(index, count);
            }
            finally
            {
                _LockList.ExitReadLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public int IndexOf(T item)
        {
            _LockList.EnterReadLock();
            try
            {
                return _List.IndexOf(item);
            }
            finally
            {
                _LockList.ExitReadLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public int IndexOf(T item, int index)
        {
            _LockList.EnterReadLock();
            try
            {
                return _List.IndexOf(item, index);
            }
            finally
            {
                _LockList.ExitReadLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public int IndexOf(T item, int index, int count)
        {
            _LockList.EnterReadLock();
            try
            {
                return _List.IndexOf(item, index, count);
            }
            finally
            {
                _LockList.ExitReadLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public void Insert(int index, T item)
        {
            _LockList.EnterWriteLock();
            try
            {
                // index may range from 0 to Count inclusive; passing Count appends at the end.
                _List.Insert(index, item);
            }
            finally
            {
                _LockList.ExitWriteLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public void InsertRange(int index, IEnumerable<T> range)
        {
            _LockList.EnterWriteLock();
            try
            {
                // The inserted items appear to readers all at once because the whole range goes in
                // under one write lock.
                _List.InsertRange(index, range);
            }
            finally
            {
                _LockList.ExitWriteLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public bool IsReadOnly
        {
            // The constant needs no lock because it never changes.
            get { return false; }
        }

        /// <inheritdoc cref="List{T}" />
        public int LastIndexOf(T item)
        {
            _LockList.EnterReadLock();
            try
            {
                return _List.LastIndexOf(item);
            }
            finally
            {
                _LockList.ExitReadLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public int LastIndexOf(T item, int index)
        {
            _LockList.EnterReadLock();
            try
            {
                return _List.LastIndexOf(item, index);
            }
            finally
            {
                _LockList.ExitReadLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public int LastIndexOf(T item, int index, int count)
        {
            _LockList.EnterReadLock();
            try
            {
                // LastIndexOf searches backward from index, so index 4 with count 2 checks indexes
                // 4 and 3.
                return _List.LastIndexOf(item, index, count);
            }
            finally
            {
                _LockList.ExitReadLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public bool Remove(T item)
        {
            _LockList.EnterWriteLock();
            try
            {
                return _List.Remove(item);
            }
            finally
            {
                _LockList.ExitWriteLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public int RemoveAll(Predicate<T> match)
        {
            _LockList.EnterWriteLock();
            try
            {
                // The predicate runs under the write lock and must not call back into this list;
                // the number of removed items is returned.
                return _List.RemoveAll(match);
            }
            finally
            {
                _LockList.ExitWriteLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public void RemoveAt(int index)
        {
            _LockList.EnterWriteLock();
            try
            {
                // Removing shifts later items down one index, so an index the caller read earlier
                // may point at a different item if another thread changed the list in between.
                _List.RemoveAt(index);
            }
            finally
            {
                _LockList.ExitWriteLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public void RemoveRange(int index, int count)
        {
            _LockList.EnterWriteLock();
            try
            {
                _List.RemoveRange(index, count);
            }
            finally
            {
                _LockList.ExitWriteLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public void Reverse()
        {
            _LockList.EnterWriteLock();
            try
            {
                _List.Reverse();
            }
            finally
            {
                _LockList.ExitWriteLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public void Reverse(int index, int count)
        {
            _LockList.EnterWriteLock();
            try
            {
                _List.Reverse(index, count);
            }
            finally
            {
                _LockList.ExitWriteLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public void Sort()
        {
            _LockList.EnterWriteLock();
            try
            {
                // Sort uses the default comparer and is not stable, so equal items may change
                // relative order; if T has no comparable implementation, List<T> throws
                // InvalidOperationException.
                _List.Sort();
            }
            finally
            {
                _LockList.ExitWriteLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public void Sort(Comparison<T> comparison)
        {
            _LockList.EnterWriteLock();
            try
            {
                // The comparison runs under the write lock and must not call back into this list
                // on the same thread.
                _List.Sort(comparison);
            }
            finally
            {
                _LockList.ExitWriteLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public void Sort(IComparer<T> comparer)
        {
            _LockList.EnterWriteLock();
            try
            {
                _List.Sort(comparer);
            }
            finally
            {
                _LockList.ExitWriteLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public void Sort(int index, int count, IComparer<T> comparer)
        {
            _LockList.EnterWriteLock();
            try
            {
                _List.Sort(index, count, comparer);
            }
            finally
            {
                _LockList.ExitWriteLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public T[] ToArray()
        {
            _LockList.EnterReadLock();
            try
            {
                // ToArray returns a copy that stays valid and needs no lock after it is returned.
                return _List.ToArray();
            }
            finally
            {
                _LockList.ExitReadLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public void TrimExcess()
        {
            _LockList.EnterWriteLock();
            try
            {
                // Shrinking capacity can reallocate the backing array, so it takes the write lock
                // even though the items themselves do not change.
                _List.TrimExcess();
            }
            finally
            {
                _LockList.ExitWriteLock();
            }
        }

        /// <inheritdoc cref="List{T}" />
        public bool TrueForAll(Predicate<T> match)
        {
            _LockList.EnterWriteLock();
            try
            {
                // TrueForAll takes the write lock, so it waits for all readers and excludes them
                // while the predicate runs; an empty list returns true.
                return _List.TrueForAll(match);
            }
            finally
            {
                _LockList.ExitWriteLock();
            }
        }

        #endregion -------------------------------------------------------------|
    }
}
