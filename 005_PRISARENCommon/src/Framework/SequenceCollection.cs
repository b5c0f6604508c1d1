/*
 * Keeps a database's numbered sequences: five built-in ones with fixed ids 1 to 5, plus named ones
 * added at run time. Named ones get their ids from the SequenceId sequence, are indexed by name,
 * and are written out through File as soon as they are created. Load reads the saved collection
 * from File, then reads a long array from DataFile whose slot Id - 1 holds a sequence's current
 * value. Load then copies both into this instance. Lazy members use double-checked locking on this
 * instance.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using PRISAREN.Common.Configuration;
using System.Linq;

namespace PRISAREN.Common.Framework
{
    public class SequenceCollection
    {
        /// <summary>
        /// Set once in the constructor; supplies the storage and the configuration name used as the
        /// directory for both files.
        /// </summary>
        readonly Db _database;

        public SequenceCollection(Db database)
        {
            _database = database;
        }

        [JsonIgnore]
        public Db Database
        {
            get { return _database; }
        }

        /// <summary>
        /// Describes the saved form of this collection; Item = this, so the file's content is taken
        /// from this instance. Members marked JsonIgnore, such as Database and the file
        /// descriptors, are not part of that content.
        /// </summary>
        DbFileInfo _file;
        [JsonIgnore]
        DbFileInfo File
        {
            get
            {
                if (_file == null)
                {
                    lock (this)
                    {
                        if (_file == null)
                        {
                            _file = new DbFileInfo { FileType = DbConfiguration.SysTypeName, Directory = Database.Configuration.Name, FileName = DbConfiguration.SequenceFileName, Item = this };
                        }
                    }
                }

                return _file;
            }
        }

        /// <summary>
        /// Has no Item, unlike File; here it is only read, as an array of current values indexed by
        /// sequence id minus one.
        /// </summary>
        [JsonIgnore]
        DbFileInfo _dataFile;
        [JsonIgnore]
        public DbFileInfo DataFile
        {
            get
            {
                if (_dataFile == null)
                {
                    lock (this)
                    {
                        if (_dataFile == null)
                        {
                            _dataFile = new DbFileInfo { FileType = DbConfiguration.SysTypeName, Directory = Database.Configuration.Name, FileName = DbConfiguration.SequenceDataFile };
                        }
                    }
                }

                return _dataFile;
            }
        }

        /// <summary>
        /// Each built-in getter below creates its sequence with a fixed id and does not add it to
        /// Sequences or SequencesByName, so GetSequence does not find it. Each setter gives a zero
        /// id its fixed value, then pulls a current value from seqNoById.
        /// </summary>
        SequenceObject _dbTime;
        public SequenceObject DbTime
        {
            get
            {
                if (_dbTime == null)
                {
                    lock (this)
                    {
                        if (_dbTime == null)
                        {
                            _dbTime = CreateSequence("DbTime", 1);
                        }
                    }
                }

                return _dbTime;
            }
            set
            {
                _dbTime = value;
                if (_dbTime != null && _dbTime.Id == 0)
                {
                    _dbTime.Id = 1;
                }

                loadSequence(_dbTime);
            }
        }

        SequenceObject _storageId;
        public SequenceObject StorageId
        {
            get
            {
                if (_storageId == null)
                {
                    lock (this)
                    {
                        if (_storageId == null)
                        {
                            _storageId = CreateSequence("StorageId", 2);
                        }
                    }
                }

                return _storageId;
            }
            set
            {
                _storageId = value;
                if (_storageId != null && _storageId.Id == 0)
                {
                    _storageId.Id = 2;
                }

                loadSequence(_storageId);
            }
        }

        SequenceObject _collectionId;
        public SequenceObject CollectionId
        {
            get
            {
                if (_collectionId == null)
                {
                    lock (this)
                    {
                        if (_collectionId == null)
                        {
                            _collectionId = CreateSequence("CollectionId", 3);
                        }
                    }
                }

                return _collectionId;
            }
            set
            {
                _collectionId = value;
                if (_collectionId != null && _collectionId.Id == 0)
                {
                    _collectionId.Id = 3;
                }

                loadSequence(_collectionId);
            }
        }

        SequenceObject _sequenceId;
        public SequenceObject SequenceId
        {
            get
            {
                if (_sequenceId == null)
                {
                    lock (this)
                    {
                        if (_sequenceId == null)
                        {
                            _sequenceId = CreateSequence("SequenceId", 4);
                            // 5 is the largest of the fixed ids given to the built-in sequences.
                            _sequenceId.UpdateCurrentValue(5);
                        }
                    }
                }

                return _sequenceId;
            }
            set
            {
                _sequenceId = value;
                if (_sequenceId != null)
                {
                    // This runs before loadSequence, so a stored value for id 4 in seqNoById
                    // replaces whatever this sets.
                    _sequenceId.UpdateCurrentValue(5);

                    if (_sequenceId.Id == 0)
                    {
                        _sequenceId.Id = 4;
                    }
                }

                loadSequence(_sequenceId);
            }
        }

        SequenceObject _indexId;
        public SequenceObject IndexId
        {
            get
            {
                if (_indexId == null)
                {
                    lock (this)
                    {
                        if (_indexId == null)
                        {
                            _indexId = CreateSequence("IndexId", 5);
                        }
                    }
                }

                return _indexId;
            }
            set
            {
                _indexId = value;
                if (_indexId != null && _indexId.Id == 0)
                {
                    _indexId.Id = 5;
                }

                loadSequence(_indexId);
            }
        }

        /// <summary>
        /// Holds only sequences added by name; it is null until Load runs, and CreateSequence adds
        /// to it.
        /// </summary>
        public List<SequenceObject> Sequences { get; set; }

        /// <summary>
        /// Name index for Sequences; Load, CreateSequence and AddSequence fill it, and a repeated
        /// name replaces the earlier entry.
        /// </summary>
        Dictionary<string, SequenceObject> _sequencesByName;
        [JsonIgnore]
        Dictionary<string, SequenceObject> SequencesByName
        {
            get
            {
                if (_sequencesByName == null)
                {
                    lock (this)
                    {
                        if (_sequencesByName == null)
                        {
                            _sequencesByName = new Dictionary<string, SequenceObject>();
                        }
                    }
                }

                return _sequencesByName;
            }
        }

        /// <summary>
        /// Yields lazily: the five built-ins in fixed order come first, then named sequences by
        /// ascending Id. A built-in that does not exist yet is created by its getter during the
        /// check.
        /// </summary>
        public IEnumerable<SequenceObject> GetChangedSequences()
        {
            if (DbTime.Changed)
                yield return DbTime;
            if (StorageId.Changed)
                yield return StorageId;
            if (CollectionId.Changed)
                yield return CollectionId;
            if (SequenceId.Changed)
                yield return SequenceId;
            if (IndexId.Changed)
                yield return IndexId;

            foreach (var item in Sequences.OrderBy(s => s.Id))
            {
                if (item.Changed)
                    yield return item;
            }
        }

        /// <summary>
        /// Returns null for an unknown name and for the built-in names, since those are never
        /// indexed.
        /// </summary>
        public SequenceObject GetSequence(string name)
        {
            if (SequencesByName.ContainsKey(name))
                return SequencesByName[name];

            return null;
        }

        /// <summary>
        /// With an id, it only builds the object. Without one, it takes the next id from
        /// SequenceId, registers the sequence by name and in Sequences, then saves the whole
        /// collection at once, so a new name is on disk before it is used.
        /// </summary>
        SequenceObject CreateSequence(string name, int? id = null)
        {
            SequenceObject seq = new SequenceObject { Name = name, Id = id ?? SequenceId.GetObjectIdInt() };
            if (id == null)
            {
                SequencesByName[seq.Name] = seq;
                Sequences.Add(seq);

                File.SetData();
                Database.Storage.Write(File);
            }

            return seq;
        }

        /// <summary>
        /// For a name already present, returns the existing sequence and writes nothing.
        /// </summary>
        public SequenceObject AddSequence(string name)
        {
            if (!SequencesByName.ContainsKey(name))
            {
                return CreateSequence(name);
            }

            return SequencesByName[name];
        }

        public void Load()
        {
            // Read may give back null, for example when storage or the file is missing; the
            // built-in and named sequences are then left as they are.
            SequenceCollection seq = null;
            if (Database != null && Database.Storage != null && File != null)
            {
                seq = Database.Storage.Read<SequenceCollection>(File.FullFileName, true, false);
            }

            if (seq != null)
            {
                // Must be read before the property assignments below, because each setter calls
                // loadSequence, which indexes this array.
                seqNoById = Database.Storage.ReadStreamAsLogArray(DataFile.FullFileName, true);
                if (seqNoById != null)
                {
                    DataFile.Exists = true;
                }

                // If the saved object lacked a built-in, its getter on seq makes a fresh one with
                // the fixed id, so these assignments never pass null.
                DbTime = seq.DbTime;
                StorageId = seq.StorageId;
                CollectionId = seq.CollectionId;
                // SequenceId must be set before the loop, because items with Id 0 draw a new id
                // from it.
                SequenceId = seq.SequenceId;
                IndexId = seq.IndexId;
                Sequences = seq.Sequences;

                if (Sequences != null)
                {
                    foreach (var item in Sequences)
                    {
                        if (item.Id == 0)
                        {
                            item.Id = SequenceId.GetObjectIdInt();
                        }
                        else
                        {
                            // Only a positive stored value is taken. For Id 3 the value comes from
                            // slot 2 and is used only when the array has at least 3 entries.
                            if (seqNoById != null && seqNoById.Length > item.Id - 1 && seqNoById[item.Id - 1] > 0)
                            {
                                item.CurrentValue = seqNoById[item.Id - 1];
                            }
                        }

                        SequencesByName[item.Name] = item;
                    }
                }
            }

            // Guarantees a non-null list after Load, even when nothing was read.
            if (Sequences == null)
            {
                Sequences = new List<SequenceObject>();
            }
        }

        /// <summary>
        /// Copies a stored value even when it is zero, unlike the positive-value check in Load's
        /// loop. Does nothing when no data file was read or the array is too short for the id.
        /// </summary>
        private void loadSequence(SequenceObject item)
        {
            if (item != null && seqNoById != null && seqNoById.Length > item.Id - 1)
            {
                item.CurrentValue = seqNoById[item.Id - 1];
            }
        }

        /// <summary>
        /// Filled by Load from DataFile; slot i holds the current value for the sequence whose Id
        /// is i + 1.
        /// </summary>
        private long[] seqNoById;

    }
}
