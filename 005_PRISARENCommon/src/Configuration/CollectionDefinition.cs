/*
 * Holds the stored metadata of one collection (its id, name, sizing settings, index and
 * foreign-key lists, and the names of columns that have sequences) and makes index, foreign-key
 * and sequence changes on it. The serialized lists are the source of truth. Private dictionaries
 * keyed by index name, FK name and column are built lazily from them under a lock on this
 * instance, and each add or remove then keeps both in step. Index and foreign-key changes go
 * through the owning DbConfiguration, which hands out index ids and writes the whole configuration
 * through Persist. Configuration must be set before any member that reaches the database or the
 * directories is used.
 */
using System.Collections.Generic;
using System.Linq;
using PRISAREN.Common.Cahcing;
using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Framework;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PRISAREN.Common.Configuration
{
    public class CollectionDefinition
    {
        private const string collectionTypeName = "lb";

        public int Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Back-reference to the owning configuration. It is not serialized, so after loading it is
        /// set by DbConfiguration.LoadCollections, and for a new collection by CreateCollection.
        /// </summary>
        [JsonIgnore]
        public DbConfiguration Configuration { get; set; }

        /// <summary>
        /// Combines the configuration's data directory with the collection name, e.g. "shop/Data"
        /// and "orders" give "shop/Data/orders"; index files are placed under it.
        /// </summary>
        [JsonIgnore]
        public string BaseDirectory
        {
            get
            {
                return System.IO.Path.Combine(this.Configuration.DataDireacory, this.Name);
            }
        }

        public int DirectorySize
        {
            get
            {
                return _directorySize;
            }
            set
            {
                _directorySize = value;
            }
        }

        public int FileSize
        {
            get
            {
                return _fileSize;
            }
            set
            {
                _fileSize = value;
            }
        }

        public int AllocationRate
        {
            get
            {
                return _allocationRate;
            }
            set
            {
                _allocationRate = value;
            }
        }

        /// <summary>
        /// Resolved on first read through GetSequence("Id"), which is the sequence named
        /// "{Name}_c_Id", such as "orders_c_Id". The check is double-checked under a lock on this.
        /// A null result is not cached, so the lookup runs again on the next read.
        /// </summary>
        [JsonIgnore]
        public SequenceObject IdSequence
        {
            get
            {
                if (_idSequence == null)
                {
                    lock (this)
                    {
                        if (_idSequence == null)
                            _idSequence = this.GetSequence(DbConfiguration.IdentityColumn);
                    }
                }

                return _idSequence;
            }
        }

        /// <summary>
        /// Created empty on first read if the deserialized value was null, so callers can always
        /// add to it. Assigning a new list after IndexesByKeys has been built does not rebuild that
        /// dictionary.
        /// </summary>
        public List<IndexDefinition> Indexes
        {
            get
            {
                if (_indexes == null)
                    lock (this)
                        if (_indexes == null)
                            _indexes = new List<IndexDefinition>();

                return _indexes;
            }

            set
            {
                _indexes = value;
            }
        }

        /// <summary>
        /// Same lazy empty-list rule as Indexes. This list is what gets serialized, while
        /// ForeignKeysByProperty is the lookup built from it.
        /// </summary>
        public List<FkDefinition> ForeignKeys
        {
            get
            {
                if (_foreignKeys == null)
                {
                    lock (this)
                    {
                        if (_foreignKeys == null)
                            _foreignKeys = new List<FkDefinition>();
                    }
                }
                return _foreignKeys;
            }
            set
            {
                _foreignKeys = value;
            }
        }

        #region systemproperties

        private List<IndexDefinition> _indexes;

        private List<FkDefinition> _foreignKeys;

        /// <summary>
        /// Lookup caches derived from the serialized lists; they are built only while null and are
        /// never written to JSON.
        /// </summary>
        [JsonIgnore]
        private Dictionary<string, FkDefinition> _foreignKeysByProperty;

        [JsonIgnore]
        private Dictionary<string, IndexDefinition> _indexesByKeys;

        [JsonIgnore]
        private List<string> _sequenceColumns;

        [JsonIgnore]
        private Dictionary<string, SequenceObject> _columnSequences;

        #endregion systemproperties

        #region lazyload

        /// <summary>
        /// Maps each foreign key's FkName, a dotted path such as "a.b.x", to its definition, built
        /// once from ForeignKeys. A later key with the same name replaces an earlier one in the
        /// map.
        /// </summary>
        [JsonIgnore]
        private Dictionary<string, FkDefinition> ForeignKeysByProperty
        {
            get
            {

                if (_foreignKeysByProperty == null)
                {
                    lock (this)
                    {
                        if (_foreignKeysByProperty == null)
                        {
                            this._foreignKeysByProperty = new Dictionary<string, FkDefinition>();

                            if (this.SequenceColumns != null)

                                foreach (var f in this.ForeignKeys)
                                {
                                    _foreignKeysByProperty[f.FkName] = f;
                                }
                        }
                    }
                }

                return _foreignKeysByProperty;
            }
        }

        /// <summary>
        /// Maps index names to definitions, built once from Indexes. Unnamed indexes are left out,
        /// so GetIndex and GetIndexById cannot find them. Building the map also sets each named
        /// index's Collection back-reference, which GetIndexFile and GetFileName depend on.
        /// </summary>
        [JsonIgnore]
        private Dictionary<string, IndexDefinition> IndexesByKeys
        {
            get
            {
                if (_indexesByKeys == null)
                {
                    lock (this)
                    {
                        if (_indexesByKeys == null)
                        {
                            this._indexesByKeys = new Dictionary<string, IndexDefinition>();

                            if (this.Indexes != null)
                                foreach (var f in this.Indexes)
                                {
                                    if (!string.IsNullOrEmpty(f.Name))
                                    {
                                        this._indexesByKeys[f.Name] = f;
                                        f.Collection = this;
                                    }
                                }
                        }
                    }
                }
                return _indexesByKeys;
            }
        }

        /// <summary>
        /// Names of columns that have a per-collection sequence. The list is serialized, and
        /// ColumnSequences reads it to find each sequence by name; CreateSequence appends to it.
        /// </summary>
        public List<string> SequenceColumns
        {
            get
            {
                if (_sequenceColumns == null)
                {
                    lock (this)
                    {
                        if (_sequenceColumns == null)
                            _sequenceColumns = new List<string>();
                    }
                }

                return _sequenceColumns;
            }

            set
            {
                _sequenceColumns = value;
            }
        }

        /// <summary>
        /// Looks up "{Name}_c_{column}" in the database's sequence registry for each listed column,
        /// e.g. "orders_c_Id". Columns whose lookup returns null are left out, so GetSequence
        /// returns null for them. Needs Configuration.Database to be set.
        /// </summary>
        [JsonIgnore]
        private Dictionary<string, SequenceObject> ColumnSequences
        {
            get
            {
                if (this._columnSequences == null)
                {
                    lock (this)
                    {
                        if (this._columnSequences == null)
                        {
                            this._columnSequences = new Dictionary<string, SequenceObject>();

                            if (this.SequenceColumns != null)

                                foreach (var f in this.SequenceColumns)
                                {
                                    var s = this.Configuration.Database.Sequences.GetSequence(string.Format("{0}_c_{1}", this.Name, f));

                                    if (s != null)
                                        this._columnSequences[f] = s;
                                }
                        }
                    }
                }

                return _columnSequences;
            }
        }

        #endregion lazyload

        #region operations

        /// <summary>
        /// A new name gets a definition with the next id from Configuration.IndexId, is added to
        /// both the map and the list, and is persisted. An existing name with Refresh set has its
        /// fields, uniqueness and bitmap flag overwritten in place, keeping its Id, and is
        /// persisted. An existing name without Refresh returns null and changes nothing.
        /// </summary>
        public IndexDefinition CreateIndex(IndexRequest request)
        {
            if (!this.IndexesByKeys.ContainsKey(request.IndexName))
            {
                IndexesByKeys[request.IndexName] = new IndexDefinition() { Collection = this, Id = this.Configuration.IndexId.GetObjectIdInt(), Fields = request.Fields, Name = request.IndexName, IsUnique = request.IsUnique, BitmapIndex = request.BitmapIndex };

                // Adding to Indexes as well as the map matters: only the list is serialized, so
                // Persist would otherwise not write the index.
                this.Indexes.Add(this.IndexesByKeys[request.IndexName]);

                this.Configuration.Persist();

                return this.IndexesByKeys[request.IndexName];
            }
            else
            {
                if (request.Refresh)
                {
                    this.IndexesByKeys[request.IndexName].Fields = request.Fields;
                    this.IndexesByKeys[request.IndexName].Name = request.IndexName;
                    this.IndexesByKeys[request.IndexName].IsUnique = request.IsUnique;
                    this.IndexesByKeys[request.IndexName].BitmapIndex = request.BitmapIndex;

                    this.Configuration.Persist();

                    return this.IndexesByKeys[request.IndexName];
                }

                return null;
            }
        }

        /// <summary>
        /// Removes the named index from both the map and the list, persists, and returns the
        /// removed definition. An unknown name returns null without persisting.
        /// </summary>
        public IndexDefinition DropIndex(IndexRequest request)
        {
            IndexDefinition indexDefinition = null;
            if (this.IndexesByKeys.ContainsKey(request.IndexName))
            {
                indexDefinition = this.IndexesByKeys[request.IndexName];

                this.IndexesByKeys.Remove(request.IndexName);

                this.Indexes.Remove(indexDefinition);

                this.Configuration.Persist();

                return indexDefinition;
            }

            return indexDefinition;
        }

        /// <summary>
        /// Adopts the caller's object: its Collection and Id are overwritten with this collection
        /// and a fresh id before it is stored. When the name is already taken, returns null and
        /// leaves the object untouched.
        /// </summary>
        public IndexDefinition CreateIndex(IndexDefinition indexdefinition)
        {
            if (!IndexesByKeys.ContainsKey(indexdefinition.Name))
            {
                indexdefinition.Collection = this;
                indexdefinition.Id = this.Configuration.IndexId.GetObjectIdInt();
                IndexesByKeys[indexdefinition.Name] = indexdefinition;

                this.Indexes.Add(IndexesByKeys[indexdefinition.Name]);

                this.Configuration.Persist();

                return IndexesByKeys[indexdefinition.Name];
            }

            return null;
        }

        /// <summary>
        /// Scans the Indexes list rather than the map and returns every named index whose fields
        /// include fieldName; the list is empty when none match.
        /// </summary>
        public List<IndexDefinition> GetIndexes(string fieldName)
        {
            var result = new List<IndexDefinition>();

            foreach (var i in this.Indexes)
            {
                if (!string.IsNullOrEmpty(i.Name) && i.Include(fieldName))
                    result.Add(i);
            }

            return result;
        }

        public IndexDefinition GetIndex(string name)
        {
            if (IndexesByKeys.ContainsKey(name))
                return IndexesByKeys[name];
            return null;
        }

        /// <summary>
        /// Searches the name map's values one by one, so only named indexes can be found; returns
        /// null when no id matches.
        /// </summary>
        public IndexDefinition GetIndexById(int id)
        {
            return IndexesByKeys.Values.FirstOrDefault(i => i.Id == id);
        }

        /// <summary>
        /// Registers a new sequence "{Name}_c_{column}" with the database and records the column so
        /// that ColumnSequences can find it after a reload. A column already present in
        /// ColumnSequences is ignored. This method does not call Persist; CreateCollection persists
        /// afterwards for the identity column.
        /// </summary>
        public void CreateSequence(string columnName)
        {
            if (!this.ColumnSequences.ContainsKey(columnName))
            {
                this.ColumnSequences[columnName] = this.Configuration.Database.Sequences.AddSequence(string.Format("{0}_c_{1}", this.Name, columnName));
                this.SequenceColumns.Add(columnName);
            }
        }

        /// <summary>
        /// Keyed by FkName, which the definition computes and caches on first read. A second
        /// definition with the same name is ignored without persisting.
        /// </summary>
        public void CreateForeignKey(FkDefinition definition)
        {
            if (!this.ForeignKeysByProperty.ContainsKey(definition.FkName))
            {
                this.ForeignKeysByProperty[definition.FkName] = definition;
                this.ForeignKeys.Add(definition);
                this.Configuration.Persist();
            }
        }

        public FkDefinition GetForeignKey(string propertyName)
        {
            if (this.ForeignKeysByProperty.ContainsKey(propertyName))
                return this.ForeignKeysByProperty[propertyName];

            return null;
        }

        public SequenceObject GetSequence(string columnName)
        {
            if (this.ColumnSequences.ContainsKey(columnName))
                return this.ColumnSequences[columnName];

            return null;
        }


        /// <summary>
        /// Defaults for DirectorySize, FileSize and AllocationRate. Those properties are not
        /// JsonIgnore, so values present in stored JSON replace these.
        /// </summary>
        private int _directorySize = 1000;

        private int _fileSize = 20000000;

        private int _allocationRate = 5;

        private SequenceObject _idSequence;

        /// <summary>
        /// Uses Id once it is positive, so collections with equal ids hash alike; an Id of 0 or
        /// below falls back to the object hash.
        /// </summary>
        public override int GetHashCode()
        {
            if (this.Id > 0)
                return this.Id;

            return base.GetHashCode();
        }

        /// <summary>
        /// For each column with a sequence, reads that property from the item's JSON and passes the
        /// value to the sequence's UpdateCurrentValue. Deleted items, items without JSON and
        /// columns the item lacks are skipped.
        /// </summary>
        public void UpdateSequence(DataItem item)
        {
            if (item.Deleted || item.JsonObject == null)
                return;

            foreach (var kvp in ColumnSequences)
            {
                var jconValue = item.JsonObject.GetProperyValue(kvp.Key);

                if (jconValue != null)
                {
                    // A single value is passed as a long. A list of values passes only its
                    // largest, e.g. [3, 9, 5] gives 9.
                    if (jconValue is JValue)
                        kvp.Value.UpdateCurrentValue(((JValue)jconValue).ToObject<long>());
                    else if (jconValue is List<JValue>)
                    {
                        // Max on an empty list throws InvalidOperationException.
                        long max = ((List<JValue>)jconValue).Max(val => val.ToObject<long>());
                        kvp.Value.UpdateCurrentValue(max);
                    }
                }
            }
        }

        #endregion operations
    }
}
