/*
 * Keeps a bindable list of T in one of two modes. With a DataSet attached, ReadData or
 * ReadDataAsync fetch rows as JSON strings into DataSource. Each row becomes a T object only when
 * its position is first read. A map from primary key to position is parsed from the same strings
 * on demand and kept in step by every add, removal and merge. Without a DataSet, items sit in a
 * plain List<T>. A load sets a flag under a lock, readers on other threads wait on that lock in
 * Count, the indexer and ItemsById, and named unique-key indexes are filled by one full pass on
 * first lookup and then maintained by Add and Remove.
 */
using PRISAREN.Common.Communication.Response;
using PRISAREN.Common.Framework;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PRISAREN.Client.Cache
{
    /// <summary>
    /// Implements the generic and non-generic list interfaces plus change notification so it can be
    /// bound directly; changes are reported through CollectionChanged as Add, Remove or Reset.
    /// </summary>
    public class DataList<T> : IList<T>, IList, INotifyCollectionChanged, INotifyPropertyChanged
    {
        /// <summary>
        /// Objects for DataSet mode, one slot per DataSource row; a null slot means that row has
        /// not been built from its JSON yet.
        /// </summary>
        T[] _items;
        /// <summary>
        /// Storage for plain-list mode; only the parameterless constructor creates it, so it stays
        /// null when a DataSet is attached.
        /// </summary>
        List<T> _dataListItems;
        /// <summary>
        /// Primary key to position in _items; null until ItemsById builds it, and set back to null
        /// by Clear.
        /// </summary>
        IdentityCollection<int, int> _itemsById;
        /// <summary>
        /// Position to primary key, the reverse of _itemsById; a row whose key could not be read
        /// keeps 0.
        /// </summary>
        int[] _idByIndex;
        /// <summary>
        /// Guards dataLoading, dataLoaded, loadingThreadId and waitingForData, and is the monitor
        /// that readers wait on while a load runs.
        /// </summary>
        object dataLoadingLockObject = new object();
        Dictionary<string, IDataListUniqueIndex<T>> _uniqueFilterCollections;
        /// <summary>
        /// Set when the first load finishes and never cleared afterwards.
        /// </summary>
        bool dataLoaded;
        bool dataLoading;
        /// <summary>
        /// Hash code of the thread running the current load, and -1 after a load, so that thread is
        /// never made to wait for itself.
        /// </summary>
        int loadingThreadId;
        /// <summary>
        /// Set by a reader before it waits, so the finishing load knows it must call PulseAll.
        /// </summary>
        bool waitingForData;
        /// <summary>
        /// True once every item has been fed into the unique indexes; until then AddItemToIndexes
        /// and RemoveItemFromIndexes do nothing.
        /// </summary>
        bool indexesLoaded;

        #region Constructors

        /// <summary>
        /// Plain-list mode: DataSet is null, so LoadByDataSet is false and every member works on
        /// _dataListItems.
        /// </summary>
        public DataList()
        {
            this._dataListItems = new List<T>();
        }
        /// <summary>
        /// DataSet mode. DataSource is still null at this point, so _items starts as an empty array
        /// and is sized by SetResponse on the first read.
        /// </summary>
        public DataList(DataSet<T> dataSet,FilterContext filterContext)
        {
            this.DataSet = dataSet;
            this.FilterContext = filterContext;
            this._items = new T[this.DataSource != null ? this.DataSource.Count : 0];
        }
        #endregion

        #region Performance settings
        
        /// <summary>
        /// Built on first access. If a load is in progress on another thread, the caller first
        /// blocks until ReadData or ReadDataAsync pulses the lock.
        /// </summary>
        public IdentityCollection<int, int> ItemsById
        {
            get
            {
                if (this._itemsById == null && this.DataSet != null ) 
                {
                     // Waits only during the first load, because dataLoaded stays true after it;
                     // during a later reload the map is built from whatever DataSource holds.
                     if (this.dataLoading && !this.dataLoaded && this.loadingThreadId != Thread.CurrentThread.GetHashCode())
                    {
                        lock (this.dataLoadingLockObject)
                        {
                            // Rechecked under the lock because the load may finish between the
                            // first test and taking the lock.
                            if (this.dataLoading && !this.dataLoaded)
                            {
                                this.waitingForData = true;
                                Monitor.Wait(this.dataLoadingLockObject);
                            }
                        }
                    }

                    // _idByIndex is reallocated to the current row count so LoadPkIndexes can fill
                    // both directions of the map in one pass.
                    if (this.DataSource != null)
                    {
                        this._idByIndex = new int[this.DataSource.Count];
                    }
                    // Returns null while DataSource is null or the configuration has no
                    // PKProperty, and the build is tried again on the next read.
                    this._itemsById = LoadPkIndexes(this.DataSource, this._idByIndex);
                }
                return this._itemsById;
            }
        }

        /// <summary>
        /// Keys of ItemsById, so reading it may build the map or wait for a load; null when no map
        /// can be built.
        /// </summary>
        public IEnumerable<int> IdList
        {
            get
            {
                if (ItemsById != null)
                {
                    return ItemsById.Keys;
                }
                return null;
            }
        }

        /// <summary>
        /// Taken from each response; the first read passes 0 instead, later reads pass this value,
        /// and every item built by the indexer receives it.
        /// </summary>
        public long MaxDbTime { get; set; }
        #endregion
        
        #region Fields

        /// <summary>
        /// Set only by SetResponse; while it is null ReadData does a full load, afterwards a merge.
        /// </summary>
        SelectResponse _response;
        /// <summary>
        /// Raw JSON rows, position for position with _items; Add appends null for objects added
        /// locally so the two stay aligned.
        /// </summary>
        private List<string> DataSource;

        public SelectResponse Response
        {
            get
            {
                return _response;
            }
        }

        public FilterContext FilterContext { get; private set; }

        /// <summary>
        /// Condition sent with every read and compared by CompareContext.
        /// </summary>
        public ConditionCollection CurrentCondition { get; set; }

        public DataSet<T> DataSet { get; private set; }
        #endregion

        #region Indexes

        /// <summary>
        /// Created lazily with a double-checked lock on this; keys are the filter names passed to
        /// CreateUniqueIndexCollection.
        /// </summary>
        public Dictionary<string, IDataListUniqueIndex<T>> UniqueIndexCollections
        {
            get
            {
                if (_uniqueFilterCollections == null)
                {
                    lock (this)
                    {
                        if (_uniqueFilterCollections == null)
                        {
                            _uniqueFilterCollections = new Dictionary<string, IDataListUniqueIndex<T>>();
                        }
                    }
                }
                return _uniqueFilterCollections;
            }
        }

        /// <summary>
        /// Resolves the id through ItemsById and then reads through the indexer, so the object is
        /// built from its JSON row if needed; an unknown id gives default(T).
        /// </summary>
        public T GetById(int id)
        {
            int index;
            if (this.ItemsById != null && this.ItemsById.TryGetValue(id, out index))
            {
                return this[index];
            }
            return default(T);
        }

        #endregion

        #region Data Loading logic
        /// <summary>
        /// True whenever a DataSet is attached. While a load runs, a caller on another thread
        /// blocks until it finishes.
        /// </summary>
        public bool LoadByDataSet
        {
            get
            {
                if (DataSet != null)
                {
                    // Unlike ItemsById this waits on any running load, reloads included; the
                    // loading thread itself is let through.
                    if (this.dataLoading && this.loadingThreadId != Thread.CurrentThread.GetHashCode())
                    {
                        lock (this.dataLoadingLockObject)
                        {
                            if (this.dataLoading)
                            {
                                this.waitingForData = true;
                                Monitor.Wait(this.dataLoadingLockObject);
                            }
                        }
                    }
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Loads synchronously: with no Response yet it replaces all rows, otherwise it reads again
        /// with MaxDbTime and merges the result with UpdateDataSource.
        /// </summary>
        internal void ReadData()
        {
            bool collctionReset = false;
            lock (this.dataLoadingLockObject)
            {
                // A load requested while one runs returns at once and does not wait for the
                // running one.
                if (this.dataLoading)
                {
                    return;
                }

                this.dataLoading = true;
                this.loadingThreadId = Thread.CurrentThread.GetHashCode();
            }
            try
            {
                if (Response == null)
                {
                    var objectData = this.DataSet.DataSource.Read(this.DataSet.Configuration.CollectionName, this.CurrentCondition, 0L);
                    // SetResponse discards every built object, so objects read before this load
                    // are no longer held by the list.
                    SetResponse(objectData);
                   
                }
                else
                {
                    var objectData = this.DataSet.DataSource.Read(this.DataSet.Configuration.CollectionName, this.CurrentCondition,this.MaxDbTime);
                    // A result without Items leaves the rows and MaxDbTime unchanged.
                    if (objectData != null && objectData.Items != null)
                    {
                        collctionReset = this.UpdateDataSource(objectData);
                    }
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                // The flags are cleared under the lock and waiting readers pulsed also when the
                // read throws, so no reader stays blocked by a failed load.
                lock (this.dataLoadingLockObject)
                {
                    this.dataLoading = false;
                    this.dataLoaded = true;
                    this.loadingThreadId = -1;
                    if (this.waitingForData)
                    {
                        this.waitingForData = false;
                        Monitor.PulseAll(this.dataLoadingLockObject);
                    }
                }
                // A first full load raises no event; only a merge that changed rows raises Reset,
                // after the lock is released so handlers can read the list without waiting.
                if (collctionReset)
                {
                    if (this.CollectionChanged != null)
                    {
                        this.CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    }
                }
            }
        }
        /// <summary>
        /// Same flow as ReadData, using ReadAsync and awaiting the result.
        /// </summary>
        internal async Task ReadDataAsync()
        {
            lock (this.dataLoadingLockObject)
            {
                if (this.dataLoading)
                {
                    return;
                }

                this.dataLoading = true;
                this.loadingThreadId = Thread.CurrentThread.GetHashCode();
            }
            bool collctionReset = false;
            try
            {
                if (Response == null)
                {
                    SetResponse(await this.DataSet.DataSource.ReadAsync(this.DataSet.Configuration.CollectionName, this.CurrentCondition, 0L));

                }
                else
                {
                    var objectData = await this.DataSet.DataSource.ReadAsync(this.DataSet.Configuration.CollectionName, this.CurrentCondition, this.MaxDbTime);
                    // The merge below runs on the thread the await resumed on.
                    this.loadingThreadId = Thread.CurrentThread.GetHashCode();
                    if (objectData != null && objectData.Items != null)
                    {
                        collctionReset = this.UpdateDataSource(objectData);
                    }
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                lock (this.dataLoadingLockObject)
                {
                    this.dataLoading = false;
                    this.dataLoaded = true;
                    this.loadingThreadId = -1;
                    if (this.waitingForData)
                    {
                        this.waitingForData = false;
                        Monitor.PulseAll(this.dataLoadingLockObject);
                    }
                }
                if (collctionReset)
                {
                    if (this.CollectionChanged != null)
                    {
                        this.CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    }
                }
            }
        }

        /// <summary>
        /// A null CurrentCondition is compared as ConditionCollection.GetEmpty(); a null argument
        /// never matches.
        /// </summary>
        public bool CompareContext(ConditionCollection condition)
        {
            ConditionCollection currentCondition = null;
            if (CurrentCondition != null)
            {
                currentCondition = CurrentCondition;
            }
            else
            {
                currentCondition = ConditionCollection.GetEmpty();
            }
            return condition != null && currentCondition != null && currentCondition.Equals(condition);
        }

        /// <summary>
        /// DataSource becomes the response's own Items list, so later edits to DataSource are seen
        /// through Response.Items too; _items is reallocated with every slot empty.
        /// </summary>
        private void SetResponse(SelectResponse response)
        {
            this._response = response;
            this.DataSource = this._response.Items;
            this.MaxDbTime = this._response.MaxDbTime;
            this._items = new T[this.DataSource.Count];
        }

        /// <summary>
        /// Whether the item matches the list's filters; a list without filters takes every item.
        /// </summary>
        public bool? CheckFilters(T item)
        {
            if (FilterContext != null)
            {
                return FilterContext.ExecuteFilter(item);
            }
            return true;
        }

        /// <summary>
        /// Merges an incremental response and returns true when any row was updated, removed or
        /// added, which the caller turns into a Reset event. Response rows are first mapped by id,
        /// then matched against ItemsById.
        /// </summary>
        private bool UpdateDataSource(SelectResponse response)
        {
            this.MaxDbTime = response.MaxDbTime;

            IdentityCollection<int,int> itemsById = null;
            List<int> addedItems = new List<int>();
            bool collctionReset = false;
            int[] idByIndex = null;
            if (response.Items != null)
            {
                idByIndex = new int[response.Items.Count];
                itemsById = LoadPkIndexes(response.Items, idByIndex);

            }
            HashSet<int> deletedIndexes = new HashSet<int>();
            // With ChangedItems each listed id falls into one case: known here and in the
            // response, updated; known but absent, deleted; unknown but present, added; in
            // neither, ignored.
            if (response.ChangedItems != null)
            {
                foreach (var itemId in response.ChangedItems)
                {
                    int itemIndex;
                    if (this.ItemsById != null && this.ItemsById.TryGetValue(itemId, out itemIndex))
                    {
                        int index;
                        if (itemsById == null || !itemsById.TryGetValue(itemId, out index))
                        {
                            // Deletion is recorded by position and the map entry removed now; the
                            // arrays are compacted below.
                            deletedIndexes.Add(itemIndex);
                            this.ItemsById.Remove(itemId);
                        }
                        else
                        {
                            // The first index is the position in this list, the second the row's
                            // position in the response.
                            this.UpdateItem(this.ItemsById[itemId], response.Items[itemsById[itemId]]);
                            collctionReset = true;
                        }
                    }
                    else
                    {
                        int index;
                        if (itemsById != null && itemsById.TryGetValue(itemId, out index))
                        {
                            addedItems.Add(itemId);
                        }
                    }
                }
            }
            else if (itemsById != null)
            {
                // Without ChangedItems every response row is either an update or an add; nothing
                // is deleted.
                foreach (var itemPair in itemsById)
                {
                    int index;
                    if (this.ItemsById != null && this.ItemsById.TryGetValue(itemPair.Key, out index))
                    {
                        this.UpdateItem(index, response.Items[itemPair.Value]);
                        collctionReset = true;
                    }
                    else
                    {
                        addedItems.Add(itemPair.Key);
                    }
                }
            }

            // Compaction example: with 5 items and positions 1 and 3 deleted, items 0, 2 and 4
            // move to 0, 1 and 2, and their map entries are rewritten to those positions.
            if (this._items != null && deletedIndexes.Count > 0)
            {
                var newItems = new T[this.Count - deletedIndexes.Count];
                var newidByIndex = new int[this.Count - deletedIndexes.Count];
                int index = 0;
                for (int i = 0; i < this.Count; i++)
                {
                    if (deletedIndexes.Contains(i))
                    {
                        index++;
                        collctionReset = true;
                    }
                    else
                    {
                        newItems[i - index] = this._items[i];
                        if (this._idByIndex != null && this._idByIndex.Length > i)
                        {
                            newidByIndex[i - index] = this._idByIndex[i];
                            this.ItemsById[this._idByIndex[i]] = i - index;
                        }
                    }
                }
                this._items = newItems;
                this._idByIndex = newidByIndex;
                index = 0;
                if (this.DataSource != null)
                {
                    // Rows are removed in ascending order, each offset by the number already
                    // removed: positions 1 and 3 become RemoveAt(1) and then RemoveAt(2).
                    foreach (var i in deletedIndexes.OrderBy(x => x))
                    {
                        this.DataSource.RemoveAt(i - index);
                        index++;
                    }
                }
            }
            // Added rows go to the end: each id takes the current DataSource count as its position
            // before its JSON row is appended, and its _items slot stays empty until first read.
            if (addedItems.Count > 0 && this._items != null)
            {
                var newItems = new T[this.Count + addedItems.Count];
                var newidByIndex = new int[this.Count + addedItems.Count];
                this._items.CopyTo(newItems, 0);
                this._items = newItems;
                if (this._idByIndex != null)
                {
                    this._idByIndex.CopyTo(newidByIndex, 0);
                    this._idByIndex = newidByIndex;
                }
                if (this.DataSource != null)
                {
                    foreach (var itemId in addedItems)
                    {
                        this.ItemsById[itemId] = this.DataSource.Count;
                        if (this._idByIndex != null)
                        {
                            this._idByIndex[this.DataSource.Count] = itemId;
                            this.DataSource.Add(response.Items[itemsById[itemId]]);
                        }

                        collctionReset = true;
                    }
                }
            }
            return collctionReset;
        }

        /// <summary>
        /// A row not yet built just has its JSON replaced, so it is built from the new data when
        /// read; a built object is handed with the new data to DataSet.UpdateInstance. Positions
        /// outside _items are ignored.
        /// </summary>
        private void UpdateItem(int index, string newData)
        {
            if (this._items.Length > index)
            {
                if (this._items[index] == null)
                {
                    this.DataSource[index] = newData;
                }
                else
                {
                    this.DataSet.UpdateInstance(this._items[index], newData, true);
                }
            }
        }
        /// <summary>
        /// Raises Reset for the whole list; exceptions thrown by handlers are swallowed.
        /// </summary>
        public void Update(T item)
        {
            var index = IndexOf(item);
            try
            {
                if (CollectionChanged != null)
                {
                    CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                }
            }
            catch 
            {
            }
        }
        #endregion
        #region Unique index logic
        /// <summary>
        /// Only defines an index; it is filled by the first TryToGetItemByUniqueIndex. Ignored once
        /// indexes are loaded, and a name already defined keeps its first key function.
        /// </summary>
        public void CreateUniqueIndexCollection<K>(string filterName, Func<T, K> keyFunction)
        {
            if (indexesLoaded)
            {
                return;
            }
            IDataListUniqueIndex<T> indexCollection;

            if (!UniqueIndexCollections.TryGetValue(filterName, out indexCollection))
            {
                indexCollection = new DataListUniqueIndex<T, K> { Name = filterName, KeyFunc = keyFunction };
                UniqueIndexCollections.Add(filterName, indexCollection);
            }
        }
        /// <summary>
        /// Drops the data and the definitions, so indexes must be created again before any lookup
        /// can succeed.
        /// </summary>
        public void ClearIndexes()
        {
            this.indexesLoaded = false;
            foreach (IDataListUniqueIndex<T> indexcollection in UniqueIndexCollections.Values)
            {
                indexcollection.ClearData();
            }
            UniqueIndexCollections.Clear();
        }
        /// <summary>
        /// A name never created returns false without loading anything; otherwise the first lookup
        /// fills every defined index.
        /// </summary>
        public bool TryToGetItemByUniqueIndex<K>(string filterName, K key, out T item)
        {
            IDataListUniqueIndex<T> keyCollection;
            if (UniqueIndexCollections.TryGetValue(filterName, out keyCollection))
            {
                loadIndexes();
                return keyCollection.TryToGetItem(key, out item);
            }
            item = default(T);
            return false;
        }
        /// <summary>
        /// Before the indexes are loaded nothing is done, since loadIndexes picks the item up when
        /// it walks the list.
        /// </summary>
        private void AddItemToIndexes(T item)
        {
            if (indexesLoaded)
            {
                if (UniqueIndexCollections.Count > 0)
                {
                    foreach (IDataListUniqueIndex<T> keyCollection in UniqueIndexCollections.Values)
                    {
                        keyCollection.AddItem(item);
                    }
                }
            }
        }
        private void RemoveItemFromIndexes(T item)
        {
            if (indexesLoaded)
            {
                if (UniqueIndexCollections.Count > 0)
                {
                    foreach (IDataListUniqueIndex<T> keyCollection in UniqueIndexCollections.Values)
                    {
                        keyCollection.RemoveItem(item);
                    }
                }
            }
        }
        /// <summary>
        /// Walking the list through the enumerator builds every item in DataSet mode.
        /// Double-checked under lock(this), the same lock UniqueIndexCollections uses.
        /// </summary>
        private void loadIndexes()
        {
            if (!this.indexesLoaded)
            {
                lock (this)
                {
                    if (!this.indexesLoaded)
                    {
                        foreach (T item in this)
                        {
                            foreach (IDataListUniqueIndex<T> keyCollection in UniqueIndexCollections.Values)
                            {
                                keyCollection.AddItem(item);
                            }
                        }
                        this.indexesLoaded = true;
                    }
                }
            }
        }

        /// <summary>
        /// Creates an index collection that maps each item key to its position.
        /// </summary>
        /// <param name="datasource"> datasource for indexes</param>
        /// <param name="idByIndex">index colleciton keys </param>
        /// <returns></returns>
        private IdentityCollection<int, int> LoadPkIndexes(List<string> datasource, int[] idByIndex)
        {
            // Without a PKProperty on the data set's configuration no map is built and callers get
            // null.
            if (datasource != null && this.DataSet != null && this.DataSet.Configuration != null &&  this.DataSet.Configuration.PKProperty != null)
            {
                var itemsById = new IdentityCollection<int, int>();
                itemsById.UpdateCapacity(datasource.Count);
                // Example: row 2 holding {"Id":7,...} with a PKProperty named Id gives
                // itemsById[7] = 2 and idByIndex[2] = 7. Null or empty rows get no entry, and a
                // duplicate id maps to the last row holding it.
                for (int i = 0; i < datasource.Count; i++)
                {
                    if (!string.IsNullOrEmpty(datasource[i]))
                    {
                        try
                        {
                            using (StringReader strreader = new StringReader(datasource[i]))
                            {
                                using (JsonTextReader jreader = new JsonTextReader(strreader))
                                {
                                    // Tokens are read in order until one whose path equals the key
                                    // property's name; loading it as a JProperty gives the id, and
                                    // reading stops.
                                    while (jreader.Read())
                                    {
                                        if (jreader.Value != null)
                                        {
                                            if (jreader.Path == this.DataSet.Configuration.PKProperty.Name)
                                            {
                                                object valid = Newtonsoft.Json.Linq.JToken.Load(jreader) as Newtonsoft.Json.Linq.JProperty;
                                                if (valid != null)
                                                {
                                                    // The cast needs an integer id; a failure here or
                                                    // malformed JSON is swallowed below, leaving the row
                                                    // without a map entry and idByIndex[i] at 0.
                                                    int id = (int)(valid as Newtonsoft.Json.Linq.JProperty).Value;
                                                    itemsById[id] = i;
                                                    if (idByIndex != null)
                                                    {
                                                        idByIndex[i] = id;
                                                    }
                                                    break;
                                                }
                                                continue;
                                            }
                                        }

                                    }
                                }
                            }
                        }
                        catch
                        {

                        }
                    }
                }
                return itemsById;
            }
            return null;
        }
        #endregion

        #region IList methods
        /// <summary>
        /// Reading LoadByDataSet here can block while another thread is loading.
        /// </summary>
        public int Count
        {
            get
            {
                if (this.LoadByDataSet)
                {
                    if (this._items == null)
                    {
                        return 0;
                    }
                    return this._items.Length;
                }
                if (this._dataListItems == null)
                {
                    return 0;
                }
                return this._dataListItems.Count;
            }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool IsFixedSize
        {
            get { return true; }
        }

        public object SyncRoot
        {
            get { return null; }
        }

        public bool IsSynchronized
        {
            get { return false; }
        }

        object IList.this[int index]
        {
            get
            {
                return this[index];
            }
            set
            {
                this[index] = (T)value;

            }
        }

        public T this[int index]
        {
            get
            {
                // Negative and out-of-range positions give default(T) instead of throwing.
                if (index > -1)
                {
                    if (this.LoadByDataSet)
                    {
                        if (this._items.Length > index)
                        {
                            if (this._items[index] == null)
                            {
                                if (this.DataSource != null && this.DataSource.Count > index)
                                {
                                    // ItemsById is read first so _idByIndex exists before the
                                    // lookup; without a known key the item is created with id 0.
                                    var id = this.ItemsById != null && this._idByIndex != null && this._idByIndex.Length > index ? this._idByIndex[index]:0;
                                    // The built object is cached in _items, so later reads return
                                    // the same instance until SetResponse or Clear replaces the
                                    // array.
                                    this._items[index] = this.DataSet.CreateInstance(this.DataSource[index],id, true,this.MaxDbTime);
                                }
                            }
                            return this._items[index];
                        }
                    }
                    else
                    {
                        if (this._dataListItems.Count > index)
                        {
                            return this._dataListItems[index];
                        }
                    }
                }
                return default(T);
            }
            // Writes out of range are ignored, and no CollectionChanged event is raised.
            set
            {
                if (this.LoadByDataSet)
                {
                    if (this._items.Length > index)
                    {
                        this._items[index] = value;
                    }
                }
                else
                {
                    if (this._dataListItems.Count > index)
                    {
                        this._dataListItems[index] = value;
                    }
                }
            }
        }

        public int IndexOf(T item)
        {
            int? id;
            return IndexOfItem(item, out id);
        }

        /// <summary>
        /// With a key map, finds the position by the item's primary key, which must be an int
        /// property; a key of 0 or less falls back to an Equals scan that builds every item it
        /// passes. The id found is handed back for Remove to reuse.
        /// </summary>
        private int IndexOfItem(T item, out int? itemId)
        {
            if (this.LoadByDataSet)
            {
                if (this.DataSet != null && this.DataSet.Configuration != null && this.ItemsById != null && this.DataSet.Configuration.PKProperty != null)
                {
                    var id = (int)this.DataSet.Configuration.PKProperty.GetValue(item, null);
                    if (id > 0)
                    {
                        itemId = id;
                        int pos;
                        if (!this.ItemsById.TryGetValue(id, out pos))
                        {
                            return -1;
                        }
                        return pos;
                    }
                }

            }
            itemId = null;
            for (int i = 0; i < this.Count; i++)
            {
                if (this[i] != null)
                {
                    if (this[i].Equals(item))
                    {
                        return i;
                    }
                }

            }
            return -1;
        }

        /// <summary>
        /// Positional insertion is not offered; Add only appends.
        /// </summary>
        public void Insert(int index, T item)
        {
            throw new NotSupportedException();
        }
        public void RemoveAt(int index)
        {
            RemoveItem(index, default(T), null);
        }
        /// <summary>
        /// Removes by position, shrinking _items, _idByIndex and DataSource together and moving
        /// later items down one place in the key map. Example: removing position 1 of 4 keeps item
        /// 0 and moves items 2 and 3 to 1 and 2. Positions outside 0 to Count-1 are ignored.
        /// </summary>
        private void RemoveItem(int index, T item, int? id)
        {
            if (index > -1 && index < this.Count)
            {
                if (this.LoadByDataSet)
                {
                    if (this._items != null)
                    {
                        // ItemsById is read first, as it builds _idByIndex for the rows read so far.
                        var itemsById = this.ItemsById;
                        var newItems = new T[this.Count - 1];
                        var newidByIndex = new int[this.Count - 1];
                        int deletedItem = 0;
                        if (index > 0)
                        {
                            Array.Copy(this._items, newItems, index);
                            if (this._idByIndex.Length > index)
                            {
                                Array.Copy(this._idByIndex, newidByIndex, index);
                            }
                            else
                            {
                                Array.Copy(this._idByIndex, newidByIndex, this._idByIndex.Length);
                            }
                        }
                        for (int i = index; i < this.Count; i++)
                        {
                            if (i == index)
                            {
                                deletedItem++;
                                if (item == null)
                                {
                                    // Builds an unbuilt record, so its id is resolved below.
                                    item = this[i];
                                }
                                // The id is read from the item only when the caller passed none;
                                // an id of 0 or less removes nothing from the map.
                                if (id == null && item != null && DataSet != null && DataSet.Configuration != null && this.ItemsById != null && this.DataSet.Configuration.PKProperty != null)
                                {
                                    id = (int)this.DataSet.Configuration.PKProperty.GetValue(item, null);
                                }
                                if (id > 0)
                                {
                                    this.ItemsById.Remove(id.Value);
                                }
                                if (item != null)
                                {
                                    // The Remove event carries the original position and fires
                                    // while the old arrays are still in place, before the list
                                    // shrinks.
                                    if (this.CollectionChanged != null)
                                    {
                                        this.CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, index));
                                    }
                                }

                            }
                            else
                            {

                                newItems[i - deletedItem] = this._items[i];
                                if (this._idByIndex.Length > i)
                                {
                                    newidByIndex[i - deletedItem] = this._idByIndex[i];
                                    // Every item after the removed one shifts down one position in
                                    // the key index, when there is one.
                                    if (itemsById != null)
                                    {
                                        itemsById[this._idByIndex[i]] = i - deletedItem;
                                    }
                                }
                            }
                        }
                        this._items = newItems;
                        this._idByIndex = newidByIndex;

                    }
                    // Runs after the event in this mode, so handlers that query the unique indexes
                    // still find the item.
                    RemoveItemFromIndexes(item);
                    // DataSource drops the same position so its rows stay aligned with _items.
                    DataSource?.RemoveAt(index);
                }
                else
                {
                    if (this._dataListItems.Count > index)
                    {
                        if (item == null)
                        {
                            item = this._dataListItems[index];
                        }
                        this._dataListItems.RemoveAt(index);
                        RemoveItemFromIndexes(item);
                        if (this.CollectionChanged != null)
                        {
                            this.CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, index));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends to the end. In DataSet mode the object is stored as built, and DataSource gets a
        /// null row that LoadPkIndexes skips and the indexer does not read while the slot holds the
        /// object.
        /// </summary>
        public void Add(T item)
        {
            if (this.LoadByDataSet)
            {
                if (this._items != null)
                {
                    var newItems = new T[this.Count + 1];
                    var newidByIndex = new int[this.Count + 1];
                    this._items.CopyTo(newItems, 0);
                    // ItemsById is read first, as it builds _idByIndex for the rows read so far.
                    if (this.ItemsById != null && this._idByIndex != null)
                    {
                        this._idByIndex.CopyTo(newidByIndex, 0);
                    }
                    newItems[this.Count] = item;
                    this._items = newItems;
                    if (DataSet != null && DataSet.Configuration != null && this.ItemsById != null && this.DataSet.Configuration.PKProperty != null)
                    {
                        var itemId = (int)this.DataSet.Configuration.PKProperty.GetValue(item, null);
                        // Only a positive key is entered in the map and _idByIndex; other items
                        // are still found by the Equals scan in IndexOf.
                        if (itemId > 0)
                        {
                            this.ItemsById[itemId] = this.Count - 1;
                            newidByIndex[this.Count - 1] = itemId;
                            this._idByIndex = newidByIndex;
                        }
                    }
                   
                    if (this.CollectionChanged != null)
                    {
                        this.CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, this.Count - 1));
                    }
                }
                AddItemToIndexes(item);
                if (DataSource != null)
                {
                    DataSource.Add(null);
                }
            }
            else
            {
                this._dataListItems.Add(item);
                AddItemToIndexes(item);
                if (CollectionChanged != null)
                {
                    CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, this.Count - 1));
                }
            }
        }

        /// <summary>
        /// In DataSet mode the key map is dropped and rebuilt from the now empty DataSource on next
        /// access; unique index definitions are removed as well.
        /// </summary>
        public void Clear()
        {
            if (this.LoadByDataSet)
            {
                if (this._items != null)
                {
                    this._items = new T[0];
                    this._itemsById = null;
                    ClearIndexes();
                    this.DataSource?.Clear();
                    if (this.CollectionChanged != null)
                    {
                        this.CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    }
                }
            }
            else
            {
                if (this._dataListItems != null)
                {
                    this._dataListItems.Clear();
                    ClearIndexes();
                    if (this.CollectionChanged != null)
                    {
                        this.CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    }
                }
            }
        }

        public bool Contains(T item)
        {
            return IndexOf(item) > -1;
        }

        /// <summary>
        /// Copies only what fits from arrayIndex on, skipping elements past the end of array
        /// instead of throwing; each read builds its item.
        /// </summary>
        public void CopyTo(T[] array, int arrayIndex)
        {
            for (int i = 0; i < this.Count; i++)
            {
                if (array.Length > i + arrayIndex)
                {
                    array[i + arrayIndex] = this[i];
                }
            }
        }

        /// <summary>
        /// Passes on the id found by IndexOfItem so RemoveItem need not read it again.
        /// </summary>
        public bool Remove(T item)
        {
            int? id;
            int index = IndexOfItem(item,out id);
            if (index > -1)
            {
                RemoveItem(index, item, id);
                return true;
            }
            return false;
        }

        /// <summary>
        /// LoadByDataSet is read for its waiting effect: a load running on another thread finishes
        /// before the walk starts.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            var loadByDataSet = this.LoadByDataSet;
            return new DataListEnumerator<T>(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public int Add(object value)
        {
            Add((T)value);
            return Count;
        }

        public bool Contains(object value)
        {
            // Null and values of other types are reported as not contained.
            if (value is T)
            {
                var item = (T)value;
                return Contains(item);
            }
            return false;
        }

        public int IndexOf(object value)
        {
            return IndexOf((T)value);
        }

        public void Insert(int index, object value)
        {
            Insert(index, (T)value);
        }

        public void Remove(object value)
        {
            Remove((T)value);
        }

        /// <summary>
        /// Copies only what fits from index on; elements past the end of array are skipped.
        /// </summary>
        public void CopyTo(Array array, int index)
        {
            for (int i = 0; i < this.Count; i++)
            {
                if (array.Length > i + index)
                {
                    array.SetValue(this[i], i + index);
                }
            }
        }

        public void Dispose()
        {
        }
        #endregion

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
    }
    /// <summary>
    /// Walks the list through its indexer, so each Current builds its item on first read. Count is
    /// rechecked on every MoveNext, so items added during the walk are visited and removals shorten
    /// it.
    /// </summary>
    public class DataListEnumerator<T> : IEnumerator<T>
    {
        private DataList<T> _list;
        private int _currentIndex = -1;

        public DataListEnumerator(DataList<T> datalist)
        {
            this._list = datalist;
        }

        #region IDisposable implementation
        /// <summary>
        /// Drops the list reference, so the enumerator cannot be used after disposal.
        /// </summary>
        public void Dispose()
        {
            this._list = null;
        }
        #endregion

        #region IEnumerator implementation
        object IEnumerator.Current
        {
            get { return this.Current; }
        }
        public T Current
        {
            get
            {
                return this._list[this._currentIndex];
            }
        }
        public bool MoveNext()
        {
            if (this._currentIndex + 1 < this._list.Count)
            {
                this._currentIndex++;
                return true;
            }
            return false;
        }

        public void Reset()
        {
            this._currentIndex = -1;
        }
        #endregion
    }
}
