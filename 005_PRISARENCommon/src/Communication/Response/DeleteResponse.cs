/*
 * Collects the Id of each item passed to AddItem into DeletedIdentities, which is serialized. The
 * unserialized DeleteItem callback runs first for each item. RequestValid is true only when that
 * callback is set.
 */
using PRISAREN.Common.Cahcing;
using PRISAREN.Common.Communication.Requests;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace PRISAREN.Common.Communication.Response
{
    public class DeleteResponse: CollectionResponseBase
    {
        private List<int> _deletedIdentities;
        /// <summary>
        /// Created on first read, so it is never null, including after deserialization.
        /// </summary>
        public List<int> DeletedIdentities
        {
            get {
                if (_deletedIdentities == null)
                {
                    _deletedIdentities = new List<int>();
                }
                return _deletedIdentities;
            }
        }

        [JsonIgnore]
        public Action<DataItem, DeleteRequest> DeleteItem
        {
            get;
            set;
        }
        public override void AddItem(DataItem item)
        { 
            if (this.DeleteItem != null)
            {
                // Request is cast to DeleteRequest, so a Request of another type throws
                // InvalidCastException, while a null Request is passed as null.
                this.DeleteItem(item, (DeleteRequest)Request);
            }
            this.DeletedIdentities.Add(item.Id);
        }

        public override bool RequestValid()
        {
            return this.DeleteItem != null;
        }
    }
}
