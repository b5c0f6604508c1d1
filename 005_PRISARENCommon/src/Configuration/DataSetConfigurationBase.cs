/*
 * Holds a collection's dataset settings: its name, foreign-key and index definitions and
 * sequential properties. It also describes one index key field and turns a JSON field value into
 * key bytes. GetValue and GetSize switch on the same FieldType, so for each fixed-size type the
 * reported width equals the number of bytes produced.
 */
using PRISAREN.Common.Framework;
using PRISAREN.Common.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PRISAREN.Common.Configuration
{
    /// <summary>
    /// All members are virtual, so a derived configuration can override any setting.
    /// </summary>
    public class DataSetConfigurationBase
    {
        /// <summary>
        /// Name of the collection
        /// </summary>
        public virtual string CollectionName { get; set; }
       
        /// <summary>
        /// Fk definition lsit
        /// </summary>
        public virtual IEnumerable<FkDefinition> FkDefinitionList { get; set; }
        
        /// <summary>
        /// Indexc definitons
        /// </summary>
        public virtual IEnumerable<IndexDefinition> IndexDefinitions { get; set; }

        /// <summary>
        /// Sequnece propertys
        /// </summary>
        public virtual List<string> SequentialProperties { get; set; }

    }


    public class IndexKeyField
    {
        #region Properties

        /// <summary>
        /// Indexing property name (FirstName)
        /// </summary>
        public string FieldName { get; set; }
        /// <summary>
        /// Field type (Intager,Decimal,DateTime,String,Nvarchar)
        /// </summary>
        public FieldDataType FieldType { get; set; }

        /// <summary>
        /// Size of the field (Nvarchar keys)
        /// </summary>
        public int Size { get; set; }


        /// <summary>
        /// Sort order of key field in the key
        /// </summary>
        public int Order { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Return value as byte array
        /// </summary>
        /// <param name="value">Entity field value</param>
        /// <returns>Bytes</returns>
        public byte[] GetValue(JValue value)
        {
            switch (FieldType)
            {
                case FieldDataType.DateTime:
                    // DateTime is keyed by its Ticks as an 8-byte long; reversing the BitConverter
                    // output puts the most significant byte first on a little-endian host.
                    return BitConverter.GetBytes(((DateTime)value.Value).Ticks).Reverse().ToArray();
                case FieldDataType.Long:
                    return BitConverter.GetBytes(((long)value.Value)).Reverse().ToArray();
                case FieldDataType.Intager:
                    // JSON integers arrive as long, so Convert.ToInt32 throws OverflowException
                    // outside int range, for example for 3000000000.
                    int intValue = Convert.ToInt32(((long)value.Value));
                    return BitConverter.GetBytes(intValue).Reverse().ToArray();
                case FieldDataType.Decimal:
                    // Decimal keys are converted to an 8-byte double, not a 16-byte decimal.
                    return BitConverter.GetBytes(Convert.ToDouble(value.Value)).Reverse().ToArray();
                case FieldDataType.Char:
                    // Char (2 bytes) and Bool (1 byte) are returned without reversal.
                    return BitConverter.GetBytes((char)value.Value);
                case FieldDataType.String:
                    // String keys have variable length: "ab" gives 2 bytes, whatever Size is set
                    // to.
                    return System.Text.Encoding.UTF8.GetBytes((string)value.Value);
                case FieldDataType.Bool:
                    return BitConverter.GetBytes((bool)value.Value);
                case FieldDataType.Guid:
                    return ((Guid)value.Value).ToByteArray();
            }
            // Any FieldType without a case here yields null.
            return null;
        }

        /// <summary>
        /// Cretaing fixed key size.
        /// </summary>
        /// <returns></returns>
        public int GetSize()
        {
            switch (FieldType)
            {
                case FieldDataType.DateTime:
                    return 8;
                case FieldDataType.Long:
                    return 8;
                case FieldDataType.Intager:
                    return 4;
                case FieldDataType.Decimal:
                    return 8;
                case FieldDataType.Char:
                    return 2;
                case FieldDataType.Bool: return 1;
                case FieldDataType.Guid:
                    return 16;
            }
            // String and any other type without a fixed width use the configured Size.
            return this.Size;
        }

        #endregion
    }
}
