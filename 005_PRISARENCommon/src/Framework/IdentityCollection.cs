/*
 * Keeps key/value pairs in a hash table whose buckets are singly linked chains of
 * IdentityIndexEntry, matched only by the key's hash code. Two keys with equal GetHashCode values
 * therefore occupy one slot. Add, Remove and UpdateCapacity change the table under a write lock
 * and then call reorganizeItems, which rebuilds the bucket array from copied entries when the
 * average chain length leaves the density band. Lookups and the three enumerators read whichever
 * bucket array is current without locking.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace PRISAREN.Common.Framework
{
    public class IdentityCollection<T, K> : IIdentityCollection<K>, IEnumerable<KeyValuePair<T, K>>
    {
        /// <summary>
        /// Taken as a write lock by Add, Remove and UpdateCapacity; lookups and enumeration never
        /// take it.
        /// </summary>
        private readonly ReaderWriterLockSlim _lockerReaderWriter = new ReaderWriterLockSlim();

        /// <summary>
        /// Null until the first Add or UpdateCapacity; reorganizeItems decides its length and may
        /// replace it with a new array.
        /// </summary>
        private IdentityIndexEntry[] _items;

        private ValuesCollection _values;
        private KeysCollection _keys;

        /// <summary>
        /// A missing key reads as default(K). Setting goes through Add, so an existing hash code is
        /// overwritten only when UpdateEntryFunc allows it.
        /// </summary>
        public K this[T key]
        {
            get
            {
                IdentityIndexEntry entry;
                if (!TryGetEntry(key, out entry))
                    return default(K);

                return entry.Value;
            }
            set { Add(key, value); }
        }

        /// <summary>
        /// Built once on first use under lock(this). It reads _items each time it is enumerated, so
        /// it reflects later changes.
        /// </summary>
        public ValuesCollection Values
        {
            get
            {
                if (_values == null)
                {
                    lock (this)
                    {
                        if (_values == null)
                            _values = new ValuesCollection(this);
                    }
                }
                return _values;
            }
        }
        /// <summary>
        /// Built on first use like Values, but without the lock.
        /// </summary>
        public KeysCollection Keys
        {
            get
            {
                if (_keys == null)
                {
                    _keys = new KeysCollection(this);
                }
                return _keys;
            }
        }

        public bool TryGetValue(T key, out K value)
        {
            IdentityIndexEntry entry;
            if (TryGetEntry(key, out entry))
            {
                value = entry.Value;
                return true;
            }
            value = default(K);
            return false;
        }

        /// <summary>
        /// Takes one local copy of _items, so a resize that swaps the array cannot split a lookup
        /// across two arrays. The bucket is the hash modulo the length, made non-negative: hash -7
        /// with length 3 gives -1, then bucket 1. The first chain entry with the same hash wins;
        /// Key is not compared.
        /// </summary>
        private bool TryGetEntry(T key, out IdentityIndexEntry entry)
        {
            entry = null;
            var items = _items;
            if (items == null || items.Length == 0)
                return false;

            int hashCode = key.GetHashCode();
            int index = hashCode % items.Length;
            if (index < 0)
                index *= -1;
            entry = items[index];
            while (entry != null)
            {
                if (entry.HashCode == hashCode)
                    break;
                entry = entry.Next;
            }
            return entry != null;
        }


        /// <summary>
        /// Count is raised before reorganizeItems so that the density check includes the new entry.
        /// If the hash code is already present, the value is updated in place, Count is put back
        /// and the method returns false. Only a new entry returns true.
        /// </summary>
        public bool Add(T key, K value)
        {
            int hashCode = key.GetHashCode();
            try
            {
                _lockerReaderWriter.EnterWriteLock();
                Count++;
                reorganizeItems();
                var entry = new IdentityIndexEntry
                {
                    Value = value,
                    Key = key,
                    HashCode = hashCode
                };
                if (!Add(entry, _items))
                {
                    Count--;
                    return false;
                }
                return true;
            }
            catch
            {
                throw;
            }
            finally
            {
                _lockerReaderWriter.ExitWriteLock();
            }

        }

        /// <summary>
        /// Called as (stored value, incoming value) when an Add meets an existing hash code. The
        /// stored value is replaced when this is null or returns true. The Add returns false either
        /// way.
        /// </summary>
        public Func<K, K, bool> UpdateEntryFunc { get; set; }

        /// <summary>
        /// Appends the entry to the end of its bucket chain in the given array. A matching hash
        /// code anywhere in the chain updates that node instead and returns false. Resizing uses
        /// this too, with the copies going into the new array.
        /// </summary>
        private bool Add(IdentityIndexEntry entry, IdentityIndexEntry[] items)
        {
            int index = entry.HashCode % items.Length;
            if (index < 0)
                index *= -1;
            if (items[index] == null)
                items[index] = entry;
            else
            {
                var list = items[index];
                if (list.HashCode == entry.HashCode)
                {
                    
                    if (UpdateEntryFunc==null || UpdateEntryFunc(list.Value,entry.Value))
                        list.Value = entry.Value;
                    return false;
                }
                while (list.Next != null)
                {
                    list = list.Next;
                    if (list.HashCode == entry.HashCode)
                    {
                        if (UpdateEntryFunc == null || UpdateEntryFunc(list.Value, entry.Value))
                            list.Value = entry.Value;
                        return false;
                    }
                }
                list.Next = entry;
            }
            return true;
        }

        /// <summary>
        /// Returns false when nothing has been added yet or no entry has this hash code. After a
        /// node is unlinked, reorganizeItems may shrink the array.
        /// </summary>
        public bool Remove(T key)
        {
            if (_items == null)
                return false;

            int hashCode = key.GetHashCode();
            bool removed = false;
            try
            {
                _lockerReaderWriter.EnterWriteLock();
                int index = hashCode % _items.Length;
                if (index < 0)
                    index *= -1;
                var entry = _items[index];
                IdentityIndexEntry prevEntry = null;
                while (entry != null)
                {
                    if (entry.HashCode == hashCode)
                    {
                        Count--;
                        // Removing the chain head makes the bucket point at the next node;
                        // otherwise the previous node skips past the removed one.
                        if (prevEntry == null)
                            _items[index] = entry.Next;
                        else
                            prevEntry.Next = entry.Next;
                        removed = true;
                        break;
                    }
                    prevEntry = entry;
                    entry = entry.Next;
                }
                if (removed)
                    reorganizeItems();
                return removed;
            }
            catch
            {
                throw;
            }
            finally
            {
                _lockerReaderWriter.ExitWriteLock();
            }



        }

        public int Count { get; private set; }

        /// <summary>
        /// Bucket count used when the array is first created. Shrinking only happens while Capacity
        /// is below the current array length.
        /// </summary>
        public int Capacity { get; private set; } = 1;

        /// <summary>
        /// The array grows when the average number of entries per bucket rises above this value, or
        /// shrinks when it falls below MinAvgEntiryDensity.
        /// </summary>
        public double MaxAvgEntiryDensity { get; set; } = 1d;

        public double MinAvgEntiryDensity { get; set; } = 0.1;

        /// <summary>
        /// Sets Capacity and reruns reorganizeItems. Once the array exists, its length changes only
        /// if the density leaves the band, so a new Capacity alone does not resize it.
        /// </summary>
        public void UpdateCapacity(int capacity)
        {
            try
            {
                _lockerReaderWriter.EnterWriteLock();
                Capacity = capacity;
                reorganizeItems();
            }
            catch
            {
                throw;
            }
            finally
            {
                _lockerReaderWriter.ExitWriteLock();
            }

        }

        /// <summary>
        /// The first call creates Capacity buckets (a Capacity of 0 becomes 1) and stops. Later
        /// calls rebuild the array when Count per bucket is outside the band. The new length is
        /// Count divided by (Max + Min) * 4 / 5, which is 0.88 with the defaults.
        /// </summary>
        private void reorganizeItems()
        {
            if (_items == null)
            {
                if (Capacity == 0)
                    Capacity = 1;
                _items = new IdentityIndexEntry[Capacity];
                return;
            }
            double currentAvgEntiryDensity = ((double)Count / (double)_items.Length);

            //促进性能提升
            if ((MaxAvgEntiryDensity < currentAvgEntiryDensity) || (Capacity < _items.Length && MinAvgEntiryDensity > currentAvgEntiryDensity))
            {
                // With the defaults and one initial bucket, the second Add gives 2/1 = 2 > 1, so
                // the new length is (int)(2 / 0.88) = 2. The third gives 3/2 = 1.5 and a new
                // length of (int)(3 / 0.88) = 3. Shrinking from 100 buckets to Count 9 gives 0.09
                // < 0.1 and a new length of (int)(9 / 0.88) = 10.
                double targetAvgEntiryDensity = (MaxAvgEntiryDensity + MinAvgEntiryDensity) * 4 / 5;
                // Math.Max keeps at least one bucket when a shrink happens with Count 0.
                var newItems = new IdentityIndexEntry[Math.Max(1, (int)(Count / targetAvgEntiryDensity))];
                for (int k = 0; k < _items.Length; k++)
                {
                    var entry = _items[k];
                    IdentityIndexEntry lastEntry = null;
                    while (entry != null)
                    {
                        lastEntry = entry;
                        entry = entry.Next;
                        // Copied before reinsertion so the old chains stay intact for readers
                        // still walking the previous array.
                        lastEntry = new IdentityIndexEntry { Key = lastEntry.Key, Value = lastEntry.Value, HashCode = lastEntry.HashCode };
                        Add(lastEntry, newItems);
                    }
                }
                // The new array is swapped in only after every entry has been copied into it.
                _items = newItems;
            }
        }

        /// <summary>
        /// The enumerator keeps the bucket array that is current at this call; a later resize
        /// replaces _items but not that array.
        /// </summary>
        public IEnumerator<KeyValuePair<T, K>> GetEnumerator()
        {
            return new Enumerator(_items);
        }


        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// One chain node. Next links nodes that share a bucket, and HashCode is the only field
        /// that lookups compare.
        /// </summary>
        public class IdentityIndexEntry
        {
            public IdentityIndexEntry Next { get; set; }
            public int HashCode { get; set; }
            public T Key { get; set; }
            public K Value { get; set; }
        }


        public class ValuesCollection : IEnumerable<K>
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="ValuesCollection"/> class.
            /// </summary>
            public ValuesCollection(IdentityCollection<T, K> collection)
            {
                Collection = collection;
            }

            /// <summary>
            /// Gets the collection.
            /// </summary>
            /// <value>The collection.</value>
            public IdentityCollection<T, K> Collection { get; }

            public IEnumerator<K> GetEnumerator()
            {
                return new ValuesCollectionEnumerator(Collection._items);
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }


        public class KeysCollection : IEnumerable<T>
        {

            public KeysCollection(IdentityCollection<T, K> collection)
            {
                Collection = collection;
            }

            public IdentityCollection<T, K> Collection { get; }

            public IEnumerator<T> GetEnumerator()
            {
                return new KeysCollectionEnumerator(Collection._items);
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

        }

        /// <summary>
        /// Walks one bucket array. _currentIndex is the next bucket to scan and _currentEntiry is
        /// the node last returned.
        /// </summary>
        public abstract class EnumeratorBase
        {
            protected IdentityIndexEntry[] _identityIndexEntries;
            protected int _currentIndex;
            protected IdentityIndexEntry _currentEntiry;


            public EnumeratorBase(IdentityIndexEntry[] identityIndexEntries)
            {
                _identityIndexEntries = identityIndexEntries;
            }


            /// <summary>
            /// Clearing the array makes every later MoveNext return false.
            /// </summary>
            public void Dispose()
            {
                _identityIndexEntries = null;
                _currentEntiry = null;
            }

            /// <summary>
            /// First follows the current node's Next link. When the chain ends, it scans forward
            /// for the next non-empty bucket and returns false once all buckets are passed.
            /// </summary>
            public bool MoveNext()
            {
                if (_identityIndexEntries == null)
                    return false;

                if (_currentEntiry != null && _currentEntiry.Next != null)
                {
                    _currentEntiry = _currentEntiry.Next;
                    return true;
                }
                while (_currentIndex < _identityIndexEntries.Length)
                {
                    _currentEntiry = _identityIndexEntries[_currentIndex];
                    _currentIndex++;
                    if (_currentEntiry != null)
                        return true;

                }
                return false;
            }

            public void Reset()
            {
                _currentIndex = 0;
                _currentEntiry = null;
            }
        }

        public class Enumerator : EnumeratorBase, IEnumerator<KeyValuePair<T, K>>
        {
            public Enumerator(IdentityIndexEntry[] identityIndexEntries) : base(identityIndexEntries)
            {

            }

            public KeyValuePair<T, K> Current
            {
                get
                {
                    // Before the first MoveNext, _currentEntiry is null, so this reads the bucket
                    // at _currentIndex. That is bucket 0 if occupied, otherwise an empty pair.
                    if (_currentEntiry != null)
                        return new KeyValuePair<T, K>(_currentEntiry.Key, _currentEntiry.Value);
                    if (_identityIndexEntries != null && _currentIndex < _identityIndexEntries.Length && _identityIndexEntries[_currentIndex] != null)
                        return new KeyValuePair<T, K>(_identityIndexEntries[_currentIndex].Key, _identityIndexEntries[_currentIndex].Value);
                    return new KeyValuePair<T, K>();
                }
            }

            object System.Collections.IEnumerator.Current
            {
                get
                {
                    return Current;
                }
            }
        }

        public class ValuesCollectionEnumerator : EnumeratorBase, IEnumerator<K>
        {
            public ValuesCollectionEnumerator(IdentityIndexEntry[] identityIndexEntries) : base(identityIndexEntries)
            {

            }

            public K Current
            {
                get
                {
                    // Uses the same fallback as Enumerator.Current and yields default(K) when
                    // nothing is there.
                    if (_currentEntiry != null)
                        return _currentEntiry.Value;
                    if (_identityIndexEntries != null && _currentIndex < _identityIndexEntries.Length && _identityIndexEntries[_currentIndex] != null)
                        return _identityIndexEntries[_currentIndex].Value;
                    return default(K);
                }
            }

            object System.Collections.IEnumerator.Current
            {
                get
                {
                    return Current;
                }
            }
        }

        public class KeysCollectionEnumerator : EnumeratorBase, IEnumerator<T>
        {
            public KeysCollectionEnumerator(IdentityIndexEntry[] identityIndexEntries) : base(identityIndexEntries)
            {

            }

            public T Current
            {
                get
                {
                    // Uses the same fallback as Enumerator.Current and yields default(T) when
                    // nothing is there.
                    if (_currentEntiry != null)
                        return _currentEntiry.Key;
                    if (_identityIndexEntries != null && _currentIndex < _identityIndexEntries.Length && _identityIndexEntries[_currentIndex] != null)
                        return _identityIndexEntries[_currentIndex].Key;
                    return default(T);
                }
            }

            object System.Collections.IEnumerator.Current
            {
                get
                {
                    return Current;
                }
            }
        }
    }
}
