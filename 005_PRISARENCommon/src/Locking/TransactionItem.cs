using System;
using System.Collections.Generic;
using PRISAREN.Common.Cahcing;
using PRISAREN.Common.Configuration;
using PRISAREN.Common.Framework;
using PRISAREN.Common.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PRISAREN.Common.Locking
{
    /// <summary>
    /// Data that should rollback in case of transactional error.
    /// of db crash
    /// </summary>
    public class TransactionItem
    {
        /// <summary>
        /// Data item
        /// </summary>
        public DataItem Item { get; set; }
        /// <summary>
        /// Transaction Identity.
        /// </summary>
        public Guid? TransactionId { get; set; }

        #region Operation
        /// <summary>
        /// Transaction type 
        /// </summary>
        private TransactionType _type;

        /// <summary>
        /// Transaction type.
        /// </summary>
        public TransactionType Type
        {
            // An item with a Parent always reports the parent's type, whatever was assigned to it.
            get
            {
                //Use the parent item type in case of updated index.
                if(Parent!=null)
                {
                    return Parent.Type;
                }
                return _type;
            }
            set
            {
                _type = value;
            }
        }

        /// <summary>
        /// Parent item
        /// </summary>
        public TransactionItem Parent { get; set; }

        #endregion

        #region Indexes

        /// <summary>
        /// Inserted indexed kyes in the transaction
        /// </summary>
        private Dictionary<int, List<byte[]>> _indexInsert;

        /// <summary>
        /// Removed indpex keys in the transacrion
        /// </summary>
        private Dictionary<int, List<byte[]>> _indexRemove;

        /// <summary>
        /// Indexed inserted by transaction by indedx id
        /// </summary>
        public Dictionary<int, List<byte[]>> IndexInsert
        {
            get
            {
                if (_indexInsert == null)
                {
                    _indexInsert = new Dictionary<int, List<byte[]>>();
                }
                return _indexInsert;
            }
        }

        /// <summary>
        /// Indexed removed by transaction by indedx id
        /// </summary>
        public Dictionary<int, List<byte[]>> IndexRemove
        {
            get
            {
                if (_indexRemove == null)
                {
                    _indexRemove = new Dictionary<int, List<byte[]>>();
                }
                return _indexRemove;
            }
        }

        /// <summary>
        /// Add inde update akcount to mapping account.
        /// If you are going to make data update account according to the indexes whic are going to updated, removed or inserted. 
        /// </summary>
        /// <param name="key">Index key</param>
        /// <param name="id">Identity of the record</param>
        public void AddInsert(byte[] key, int id)
        {
            // The dictionary is keyed by the id argument, and Add in TransactionIndexCollection
            // reads each key of this dictionary as the index id.
            if (!IndexInsert.ContainsKey(id))
            {
                IndexInsert.Add(id, new List<byte[]>());
            }
            // Duplicates are not filtered here; TransactionIndexCollection drops repeated Ids
            // later.
            IndexInsert[id].Add(key);
        }

        /// <summary>
        /// Add remove index update akcount to mapping account.
        /// If you are going to make data update account according to the indexes whic are going to updated, removed or inserted. 
        /// </summary>
        /// <param name="key">Index key</param>
        /// <param name="id">Identity of the record</param>
        public void AddRemoved(byte[] key, int id)
        {
            if (!IndexRemove.ContainsKey(id))
            {
                IndexRemove.Add(id, new List<byte[]>());
            }
            IndexRemove[id].Add(key);
        }

        #endregion

        #region Clustered Index

        /// <summary>
        /// Non-null only for inserts with an Item; updates follow the parent's type through Type.
        /// </summary>
        public int? InsertClusteredIndexValue
        {
            get
            {
                if (Type == TransactionType.Insert)
                {
                    return Item?.Id;
                }
                return null;
            }
        }

        public int? RemoveClusteredIndexValue
        {
            get
            {
                if (Type == TransactionType.Delete)
                {
                    return Item?.Id;
                }
                return null;
            }
        }

        #endregion

        #region Db Operations

        /// <summary>
        /// Datetime of databse
        /// </summary>
        public long DbTime { get; set; }

        /// <summary>
        /// Item data
        /// </summary>
        public string Data { get; set; }

        /// <summary>
        /// Extended Data
        /// </summary>
        public string ExData { get; set; }

        /// <summary>
        /// Data object.
        /// </summary>
        public JsonObject JsonObject { get; set; }

        /// <summary>
        /// Data object extended data.
        /// </summary>
        public JsonObject ExJsonObject { get; set; }

        /// <summary>
        /// Rollback all changes
        /// </summary>
        public bool Rollback { get; set; }

        /// <summary>
        /// Recovery process
        /// </summary>
        public bool Recovery { get; set; }

        /// <summary>
        /// Action items
        /// </summary>
         public Action<DataItem,bool> Commit { get; set; }

        #endregion


    }
}
