/*
 * Describes files written as part of one transaction. ChangeSet gathers DbFileInfo entries under a
 * TransactionId. Each DbFileInfo derives its paths from Directory, FileName and FileType and can
 * turn its Item into BSON bytes in Data.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PRISAREN.Common.Framework
{
    public class ChangeSet
    {
        public int TransactionId { get; set; }
        private List<DbFileInfo> _items;
        public List<DbFileInfo> Items
        {
            get
            {
                if(_items == null)
                {
                    _items = new List<DbFileInfo>();
                }
                return _items;
            }
        }

        /// <summary>
        /// Null items are ignored.
        /// </summary>
        public void AddItem(DbFileInfo item)
        {
            if(item != null)
            {
                Items.Add(item);
            }
        }
    }

    /// <summary>
    /// Exists, Compress, Stream and the path properties are JsonIgnore, so JSON output holds Id,
    /// FileName, Directory, FileType, Item and Data.
    /// </summary>
    public class DbFileInfo:IDbFileInfo
    {
        private JsonSerializer _jsonSerializer;
        public int Id { get; set; }
        public string FileName { get; set; }
        public string Directory { get; set; }
        [JsonIgnore]
        public bool Exists { get; set; } = false;

        [JsonIgnore]
        public string FullFileName
        {
            get
            {
                return GetFullFileName(Directory, FileName, FileType);
            }
        }

        /// <summary>
        /// Adds _copy to the name before the extension: Directory d, FileName 5 and FileType db
        /// give d/5_copy.db next to d/5.db.
        /// </summary>
        [JsonIgnore]
        public string CopyFileName { get {
                return GetFullFileName(Directory, string.Format("{0}_copy", FileName), FileType);
            } }

        [JsonIgnore]
        public JsonSerializer JsonSerializer
        {
            get
            {
                if(_jsonSerializer == null)
                {
                    _jsonSerializer = new JsonSerializer();
                }
                return _jsonSerializer;
            }
        }

        public static string GetFullFileName(string directory,string fileName,string fileType)
        {
            return Path.Combine(directory, string.Format("{0}.{1}", fileName, fileType));
        }
        [JsonIgnore]
        public bool Compress { get; set; }

        public string FileType { get; set; }
        public virtual object Item { get; set; }

        public byte[] Data { get; set; }

        [JsonIgnore]
        public MemoryStream Stream { get; set; }

        /// <summary>
        /// Replaces Data with the BSON form of Item, using a serializer created on first use. When
        /// Item is null, Data is left as it was.
        /// </summary>
        public void SetData()
        {
            if (Item != null)
            {
                using (var ms = new MemoryStream())
                {
                    using (var writer = new Newtonsoft.Json.Bson.BsonDataWriter(ms))
                    {
                        JsonSerializer.Serialize(writer, Item);
                        Data = ms.ToArray();
                    }
                }

             
            }
        }


    }





}
