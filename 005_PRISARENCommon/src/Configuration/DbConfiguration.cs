/*
 * Holds the database-wide settings and the list of collection definitions, loads them from the
 * metadata file, and writes them back as a whole after each schema change. Load reads the stored
 * object through the storage manager or builds a default one, then fills any zero or empty setting
 * with a default. Collections are looked up through a name map built lazily from the serialized
 * list; building it also gives each collection its back-reference to this configuration. Ids for
 * new collections and indexes come from sequences on the attached Db, so Database must be assigned
 * before anything is created or persisted.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Framework;
using System;
using System.Collections.Generic;

namespace PRISAREN.Common.Configuration
{
    public class DbConfiguration
    {

        /// <summary>
        /// Not serialized and not set by Load, so the caller attaches it. CollectionId, IndexId,
        /// Persist and collection sequences all read through it.
        /// </summary>
        [JsonIgnore]
        public Db Database { get; set; }

        #region names

        /// <summary>
        /// file name metadata file
        /// </summary>
        public static string MetaDataFileName = "config";
        /// <summary>
        /// file type for metadata file
        /// </summary>
        public static string SysTypeName = "lbsys";

        public static string IndexTypeName = "lbix";
        /// <summary>
        /// filetype for database file
        /// </summary>
        public static string DataTypeName = "prisaren";
        /// <summary>
        /// map collection file type
        /// </summary>
        public static string MapTypeName = "mapdb";
        /// <summary>
        /// the filename to persist the seuqnce values
        /// </summary>
        public static string SequenceFileName = "sequences";
        /// <summary>
        /// file containing commited sequence values (lb transaction)
        /// </summary>
        public static string SequenceDataFile = "sequencesData";
        /// <summary>
        /// the identity column
        /// </summary>
        public static string IdentityColumn = "Id";

        #endregion names

        #region properties

        public int _id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Where a client reaches the database: in-process, or the server at Ip:Port. Not stored.
        /// </summary>
        [JsonIgnore]
        public bool IsLocal { get; set; } = true;

        [JsonIgnore]
        public string Ip { get; set; }

        [JsonIgnore]
        public int Port { get; set; }

        #endregion properties

        #region Collections

        /// <summary>
        /// Name-keyed view of Collections. It is built once, so replacing Collections after the
        /// first lookup is not reflected here.
        /// </summary>
        [JsonIgnore]
        private Dictionary<string, CollectionDefinition> _collectionsByName;

        /// <summary>
        /// Both ids come from the attached database's sequences; GetObjectIdInt gives each new
        /// collection or index its number.
        /// </summary>
        [JsonIgnore]
        public SequenceObject CollectionId { get { return this.Database.Sequences.CollectionId; } }

        [JsonIgnore]
        public SequenceObject IndexId { get { return this.Database.Sequences.IndexId; } }

        /// <summary>
        /// Gets the collection associated with the name.
        /// </summary>
        /// <param name="name">the name of the collection</param>
        /// <returns>collection mapping object</returns>
        public CollectionDefinition GetCollection(string name)
        {
            // Returns null for an unknown name. Names are matched with the dictionary's default
            // case-sensitive string comparison.
            if (this.CollectionsByName.ContainsKey(name))
                return this.CollectionsByName[name];

            return null;
        }

        /// <summary>
        /// Create the collection
        /// </summary>
        public CollectionDefinition CreateCollection(string name)
        {
            // Configuration is set before CreateSequence because that call reaches Database
            // through it. The identity sequence "{name}_c_Id" is created next, so its column is
            // already in SequenceColumns when Persist writes the file. An existing name returns
            // null and changes nothing.
            if (!CollectionsByName.ContainsKey(name))
            {
                CollectionsByName[name] = new CollectionDefinition() { Id = CollectionId.GetObjectIdInt(), Name = name, Configuration = this };

                CollectionsByName[name].CreateSequence(IdentityColumn);

                // Added to the serialized list as well, since Persist writes Collections and not
                // the name map.
                Collections.Add(CollectionsByName[name]);

                Persist();

                return CollectionsByName[name];
            }

            return null;
        }

        /// <summary>
        /// The serialized list; Load replaces a null with an empty list.
        /// </summary>
        public IList<CollectionDefinition> Collections { get; set; }

        /// <summary>
        /// Lazy loads a dictionary containing information about
        /// collections for this database.
        /// </summary>
        [JsonIgnore]
        private Dictionary<string, CollectionDefinition> CollectionsByName
        {
            // Calls LoadCollections on every access; after the first build this is only a null
            // check.
            get
            {
                this.LoadCollections();
                return _collectionsByName;
            }
        }

        #endregion Collections

        /// <summary>
        /// Get index definition for a collection.
        /// </summary>
        /// <param name="request">a index request</param>
        /// <returns>instance of collection index definition</returns>
        public IndexDefinition GetIndex(IndexRequest request)
        {
            var collectionMetaInfo = this.GetCollection(request.CollectionName);

            if (collectionMetaInfo != null)
            {
                return collectionMetaInfo.GetIndex(request.IndexName);
            }

            return null;
        }

        /// <summary>
        /// Forwards to the named collection. Returns null when the collection is unknown, or when
        /// the index already exists and Refresh is not set.
        /// </summary>
        public IndexDefinition CreateIndex(IndexRequest request)
        {
            var collectionMetaInfo = this.GetCollection(request.CollectionName);

            if (collectionMetaInfo != null)
                return collectionMetaInfo.CreateIndex(request);

            return null;
        }

        /// <summary>
        /// Returns null for an unknown collection or an unknown index.
        /// </summary>
        public IndexDefinition DropIndex(IndexRequest request)
        {
            var collectionMetaInfo = this.GetCollection(request.CollectionName);

            if (collectionMetaInfo != null)
                return collectionMetaInfo.DropIndex(request);

            return null;
        }

        /// <summary>
        /// Load defaults this to the database name combined with "Data"; each collection's
        /// BaseDirectory sits under it.
        /// </summary>
        public string DataDireacory { get; set; }

        public string LogDiretcory { get; set; }

        public string TransactionLogDiretcory { get; set; }

        public bool LogUpdates { get; set; }

        public bool CompressLogFiles { get; set; }

        public int CompressLogSize { get; set; }

        public int StorageItemHeaderSize { get; set; }

        public int LogInterval { get; set; }

        public int LogFileSize { get; set; }

        public int TransactionFileSize { get; set; }

        public int PersistInterval { get; set; }

        public int StatisticsDefRowCount { get; set; }

        private DbFileInfo _file;

        public JsonLoadSettings JsonLoadSettings { get; set; }

        /// <summary>
        /// Reads the configuration stored at GetMetaFileName(name). When nothing comes back, starts
        /// from a fresh object with logging and log compression on and 20000000-byte log and
        /// transaction files. In both cases, settings left at zero or empty are then filled, so a
        /// stored file missing a field gets the same defaults as a new one; e.g. name "shop" gives
        /// "shop" combined with "Data" as the data directory.
        /// </summary>
        public static DbConfiguration Load(IStorageManager storage, string name)
        {
            DbConfiguration dbConfiguration = null;

            try
            {
                dbConfiguration = storage.Read<DbConfiguration>(DbConfiguration.GetMetaFileName(name), true, false);

                if (dbConfiguration == null)
                {
                    dbConfiguration = new DbConfiguration
                    {
                        Name = name,
                        LogUpdates = true,
                        CompressLogFiles = true,
                        LogFileSize = 20000000,
                        TransactionFileSize = 20000000,
                        CompressLogSize = 1000000,
                        StatisticsDefRowCount = 200
                    };
                }
                else
                {
                    // Only a stored configuration has collections to map. This also sets their
                    // Configuration back-references before anything uses BaseDirectory or
                    // sequences.
                    dbConfiguration.LoadCollections();
                }

                // A stored 0 counts as unset here and in the checks below, so an explicit zero
                // cannot be kept for these settings.
                if (dbConfiguration.TransactionFileSize == 0)
                    dbConfiguration.TransactionFileSize = 20000000;

                if (dbConfiguration.Collections == null)
                    dbConfiguration.Collections = new List<CollectionDefinition>();

                if (dbConfiguration.PersistInterval == 0)
                    dbConfiguration.PersistInterval = 30000;

                if (dbConfiguration.LogInterval == 0)
                    dbConfiguration.LogInterval = 50;

                if (dbConfiguration.StorageItemHeaderSize == 0)
                    dbConfiguration.StorageItemHeaderSize = 118;

                if (dbConfiguration.StatisticsDefRowCount == 0)
                    dbConfiguration.StatisticsDefRowCount = 200;

                if (string.IsNullOrEmpty(dbConfiguration.DataDireacory))
                    dbConfiguration.DataDireacory = System.IO.Path.Combine(dbConfiguration.Name, "Data");

                if (string.IsNullOrEmpty(dbConfiguration.LogDiretcory))
                    dbConfiguration.LogDiretcory = System.IO.Path.Combine(dbConfiguration.Name, "Log");

                if (string.IsNullOrEmpty(dbConfiguration.TransactionLogDiretcory))
                    dbConfiguration.TransactionLogDiretcory = System.IO.Path.Combine(dbConfiguration.Name, "TransactionLog");

                // Parsing JSON with these settings ignores comments and line information.
                if (dbConfiguration.JsonLoadSettings == null)
                    dbConfiguration.JsonLoadSettings = new JsonLoadSettings()
                    {
                        CommentHandling = CommentHandling.Ignore,
                        LineInfoHandling = LineInfoHandling.Ignore
                    };
            }
            catch (Exception)
            {
                throw;
            }
            return dbConfiguration;
        }

        /// <summary>
        /// Double-checked under a lock on this. The finished map is published in one assignment, so
        /// no reader sees a half-filled one. With duplicate names, the last entry wins in the map,
        /// while the list still holds both.
        /// </summary>
        private void LoadCollections()
        {
            if (_collectionsByName == null)
            {
                lock (this)
                {
                    if (_collectionsByName == null)
                    {
                        var lazyCollections = new Dictionary<string, CollectionDefinition>();

                        if (this.Collections != null)
                            foreach (var c in this.Collections)
                            {
                                lazyCollections[c.Name] = c;
                                lazyCollections[c.Name].Configuration = this;
                            }

                        _collectionsByName = lazyCollections;
                    }
                }
            }
        }

        /// <summary>
        /// Describes the metadata file: type SysTypeName, a directory equal to the database name,
        /// and file name MetaDataFileName, with this object as its payload. It is created once and
        /// reused by every Persist.
        /// </summary>
        [JsonIgnore]
        public DbFileInfo File
        {
            get
            {
                if (this._file == null)
                    lock (this)
                    {
                        if (this._file == null)
                        {
                            _file = new DbFileInfo()
                            {
                                FileType = DbConfiguration.SysTypeName,
                                Directory = this.Name,
                                FileName = DbConfiguration.MetaDataFileName,
                                Item = this
                            };
                        }
                    }

                return _file;
            }
        }

        /// <summary>
        /// Uses the same name, MetaDataFileName and SysTypeName that File also carries.
        /// </summary>
        public static string GetMetaFileName(string name)
        {
            return DbFileInfo.GetFullFileName(name, DbConfiguration.MetaDataFileName, DbConfiguration.SysTypeName);
        }

        /// <summary>
        /// Calls SetData on the file descriptor before handing it to the storage manager. Each
        /// index, foreign-key or collection change ends here and rewrites the whole configuration.
        /// </summary>
        internal void Persist()
        {
            this.File.SetData();

            this.Database.Storage.Write(this.File);
        }
    }
}
