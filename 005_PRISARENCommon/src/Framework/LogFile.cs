/*
 * Builds a log file image in memory. Add appends DataHistory records to a byte list and tracks the
 * record count, the byte length and the time span covered. Serialize stores the properties that
 * are not JsonIgnore as BSON in Header, and GetData joins Header and the records. Serialize must
 * run after the last Add for the header to carry the final Count, DataLength and times.
 */
using PRISAREN.Common.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace PRISAREN.Common.Framework
{
    public abstract  class LogFile: IDbFileInfo
    {

        [JsonIgnore]
        private string _fullFileName;

        [JsonIgnore]
        public int FileNo { get; set; }
        [JsonIgnore]
        public string Directory { get; set; }
        [JsonIgnore]
        public string FileType { get; set; }

        [JsonIgnore]
        public string FullFileName
        {
            get
            {
                // Cached once FileNo is positive: FileNo 3 with FileType log gives
                // Directory/3.log. Later changes to these properties do not change the cached
                // name.
                if(_fullFileName == null && FileNo > 0)
                {
                    _fullFileName = Path.Combine(Directory, string.Format("{0}.{1}", FileNo, FileType));
                }
                return _fullFileName;
            }
        }

        public bool Compress { get; set; }

        [JsonIgnore]
        private List<byte> Data { get; set; }
        [JsonIgnore]
        private byte[] Header { get; set; }

        public int Count { get; set; }
        public long StartTime { get; set; }
        public long EndTime { get; set; }
        public int DataLength { get; set; }
        [JsonIgnore]
        public int Length
        {
            get
            {
                if (Header != null)
                    return Header.Length + DataLength;
                return DataLength;
            }
        }
        
        /// <summary>
        /// Each record is the length of the storage description as a 4-byte int, then the
        /// description, then item.Header, then item.Data unless the item is Deleted. DataLength
        /// grows by item.Length, and GetData sizes its buffer from DataLength, so that length must
        /// match the bytes appended here.
        /// </summary>
        public void Add(DataHistory item)
        {
            if (Data == null)
                Data = new List<byte>();
            DataLength += item.Length;
            if (Count == 0)
            {
                StartTime = item.DbTime;
            }
           Data.AddRange(BitConverter.GetBytes(item.Storage.DescriptionAsByte.Length));
            Data.AddRange(item.Storage.DescriptionAsByte);
            Data.AddRange(item.Header);
            if (!item.Deleted)
                Data.AddRange(item.Data);
            if (EndTime < item.DbTime)
                EndTime = item.DbTime;
            Count++;
        }


        public void Serialize(JsonSerializer serializer)
        {
            using (var ms = new MemoryStream())
            {
                using (var writer = new BsonDataWriter(ms))
                {
                    serializer.Serialize(writer, this);
                    Header = ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Returns null before Serialize, and Header alone when nothing has been added.
        /// </summary>
        public byte[] GetData()
        {
            if (Header != null )
            {
                if (Data == null)
                    return Header;
                byte[] item = new byte[Length];
                int index = 0;
                foreach (byte a in Header)
                {
                    item[index] = a;
                    index++;
                }
                foreach (byte a in Data)
                {
                    item[index] = a;
                    index++;
                }
                return item;
            }
            return null;

        }


    }
}
