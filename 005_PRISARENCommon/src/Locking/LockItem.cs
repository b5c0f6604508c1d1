using System;
using System.Collections.Generic;
using PRISAREN.Common.Cahcing;
using PRISAREN.Common.Communication;
using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PRISAREN.Common.Locking
{
    /// <summary>
    /// A record reservation held by a transaction, plus the requests waiting on it.
    /// </summary>
    public class LockItem
    {
        /// <summary>
        /// Request item
        /// </summary>
        public RequestBase Request { get; set; }
        /// <summary>
        /// Transaction item.
        /// </summary>
        public TransactionContext Transaction { get; set; }

        /// <summary>
        /// Data Item
        /// </summary>
        public DataItem Item { get; set; }

        /// <summary>
        /// Name of the collection
        /// </summary>
        public string CollectionName { get; set; }

        /// <summary>
        /// Lock types
        /// </summary>
        public LockType Type { get; set; }

        /// <summary>
        /// Blocked requests.
        /// </summary>
        private List<RequestBase> _blockedRequests;

        /// <summary>
        /// Blocked requests
        /// </summary>
        public List<RequestBase> BlockedRequests
        {
            get
            {
                if(_blockedRequests==null)
                {
                    // Double-checked creation so two threads reaching this at once end up sharing
                    // one list.
                    lock(this)
                    {
                        if (_blockedRequests == null)
                        {
                            _blockedRequests = new List<RequestBase>();
                        }
                    }
                }
                return _blockedRequests;
            }
        }

        /// <summary>
        /// Updating process
        /// </summary>
        public bool Updating { get; set; }

        /// <summary>
        /// Lock is commited before. In the case of the transactional
        /// operations
        /// </summary>
        public bool Committed { get; set; }

        /// <summary>
        /// Update operations.
        /// </summary>
        public void Commit()
        {
            if (Item != null)
            {
                Item.Commit();
            }

            // Set even when Item is null, so RollBack afterwards just skips the item.
            Committed = true;
        }

        /// <summary>
        /// Rollback item.
        /// </summary>
        public void RollBack()
        {
            // Only items that reached Commit are rolled back; an item that failed before
            // committing has nothing to undo.
            if(Committed && Item!=null)
            {
                Item.Rollback();
            }
        }



    }
}
