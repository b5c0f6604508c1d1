/*
 * Describes one index of a collection: its id, key fields, flags and name, plus derived key-size
 * facts and the location of its file. FixKeySize and KeySize are computed once from Fields and
 * cached. The file location needs the Collection back-reference, which is set when the collection
 * builds its name map or creates the index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRISAREN.Common.Cahcing;
using PRISAREN.Common.Framework;
using Newtonsoft.Json;

namespace PRISAREN.Common.Configuration
{
    public class IndexDefinition
    {
        private const string indexTypeName = "indx";

        public int Id { get; set; }

        [JsonIgnore]
        public CollectionDefinition Collection { get; set; }

        public List<IndexKeyField> Fields { get; set; }

        public string Filters { get; set; }

        public bool IsUnique { get; set; }

        public bool BitmapIndex { get; set; }

        public int NodeSearchPerKey { get; set; }

        [JsonIgnore]
        private bool? _fixKeySize = null;

        [JsonIgnore]
        private short? _keySize = null;

        /// <summary>
        /// True when Fields contains no String field. With Fields null it returns false without
        /// caching, so the value is worked out once Fields is assigned; after that, changing Fields
        /// does not change it.
        /// </summary>
        [JsonIgnore]
        public bool FixKeySize
        {
            get
            {
                if (!this._fixKeySize.HasValue && this.Fields != null)
                {
                    if (this.Fields.FirstOrDefault(f => f.FieldType == FieldDataType.String) == null)
                        this._fixKeySize = true;
                    else
                        this._fixKeySize = false;
                }
                return this._fixKeySize.HasValue && this._fixKeySize.Value == true;
            }
        }

        /// <summary>
        /// Sum of each field's GetSize for fixed-size keys, e.g. sizes 8 and 4 give 12; returns 0
        /// when keys are not fixed size.
        /// </summary>
        [JsonIgnore]
        public short KeySize
        {
            get
            {
                if (this.FixKeySize && !this._keySize.HasValue)
                {
                    this._keySize = (short)this.Fields.Sum(f => f.GetSize());
                }

                return this._keySize.GetValueOrDefault();
            }
        }

        public string Name { get; set; }

        /// <summary>
        /// Exact, case-sensitive match on FieldName; returns false when Fields is null.
        /// </summary>
        public bool Include(string key)
        {
            return this.Fields != null && this.Fields.FirstOrDefault(f => f.FieldName == key) != null;
        }

        public bool ValidateItem(DataItem item)
        {
            if (!string.IsNullOrEmpty(this.Filters))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The file is named by the index Id, with type "indx", under the collection's
        /// BaseDirectory; e.g. id 7 gives file "7".
        /// </summary>
        public DbFileInfo GetIndexFile()
        {
            return new DbFileInfo()
            {
                FileType = IndexDefinition.indexTypeName,
                Directory = Collection.BaseDirectory,
                FileName = Id.ToString()
            };
        }

        public string GetFileName()
        {
            return DbFileInfo.GetFullFileName(Collection.BaseDirectory, Id.ToString(), IndexDefinition.indexTypeName);
        }
    }
}
