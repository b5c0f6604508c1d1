/*
 * Represents one pending insert, update or delete of an entity within a change set and turns it
 * into server requests. ExecuteChange first runs the related items gathered for foreign keys, so
 * their requests come before this item's own request. It then adds one request chosen by State,
 * reports the id back to the change set, and marks itself done so that a later call adds nothing.
 */
using System;
using System.Collections.Generic;
using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Communication;
using Newtonsoft.Json;
using PRISAREN.Client.Framework;
using PRISAREN.Client.Framework.Enum;


namespace PRISAREN.Client.Transaction
{
   public  class ChangeItem
    {
        
        /// <summary>
        /// FieldSplitter is a one-character string holding a double quote; the brace strings wrap
        /// the text built by GetCondition.
        /// </summary>
        public static string FieldSplitter = '"'.ToString();
        public static string ConditionStartChar = "{";
        public static string ConditionEndChar = "}";

        private readonly ChangeSetBase _changeSet;
        private Guid _instanceId = Guid.Empty;
        private string _itemData = null;
        private List<ChangeItem> _relatedItems = null;
        bool _executed = false;

       public ChangeItem(ChangeSetBase changeSet)
        {
            _changeSet = changeSet;
            
        }

       public ChangeSetBase ChangeSet
       {
           get { return _changeSet; }
       }

       public Guid InstanceId
       {
           get
           {
               // The id is created on first read and then kept, so repeated reads return the same
               // Guid.
               if (_instanceId == Guid.Empty)
               {
                   _instanceId = Guid.NewGuid();
               }
               return _instanceId;
           }
       }

       public string CollectionName
       {
           get
           {
               return ChangeSet.Configuration.CollectionName;
           }
       }

       public string PKName
       {
           get
           {
               return ChangeSet.Configuration.PKProperty.Name;
           }
       }

       public int ItemId
       {
           get;
           set;
       }

       public ChangeState State
       {
           get;
           set;
       }

       public object Item
       {
           get;
           set;
       }

       public string ItemData
       {
           get
           {
               // The item is serialized to JSON only once and the result is cached, so changes
               // made to Item after the first read do not reach the requests.
               if (_itemData == null)
               {
                   _itemData = JsonConvert.SerializeObject(Item);
               }
               return _itemData;
           }         
       }

       private List<ChangeItem> RelatedItems
       {
           get
           {
               if (_relatedItems == null)
               {
                   _relatedItems = new List<ChangeItem>();
               }
               return _relatedItems;
           }
       }

       public IEnumerable<ChangeItem> GetRelatedItems()
       {
           return RelatedItems;
       }

       public void AddRelatedItems(ChangeItem item)
       {
           if (item != null)
           {
               RelatedItems.Add(item);
           }
       }

       /// <summary>
       /// Related items run first, depth-first, and each one is guarded by its own flag. An item
       /// reached through several parents therefore adds its request only once.
       /// </summary>
       public void ExecuteChange(List<RequestBase> requests)
       {
           if(_executed)
           {
               return;
           }
           foreach(var fk in RelatedItems)
           {
               fk.ExecuteChange(requests);
           }
           // A state other than Added, Changed or Deleted adds no request, but the item is still
           // reported to the change set and marked as executed.
           if (State == ChangeState.Added)
           {
               requests.Add(new InsertRequest()
               {
                   CollectionName = ChangeSet.Configuration.CollectionName,
                   Id = ItemId,
                   Data = new string[] { ItemData }, 
               });
           }
           else if (State == ChangeState.Changed)
           {
               // The update is addressed by id and replaces the whole stored document with the
               // serialized item.
               requests.Add(new UpdateRequest()
               {
                   
                   CollectionName = ChangeSet.Configuration.CollectionName,
                   Id = this.ItemId,
                   GetById = true,
                   Replace = true,
                   UpdatePart = ItemData
               });
           }
           else if (State == ChangeState.Deleted)
           {
               requests.Add(new DeleteRequest()
               {
                   
                   CollectionName = ChangeSet.Configuration.CollectionName,
                   Id = ItemId,
                   GetById = true
               });
           }

           ChangeSet.ItemExecuted(ItemId);
           _executed = true;
       }

       /// <summary>
       /// For example, a PKName of "Id" and an ItemId of 5 give "{Id : 5}".
       /// </summary>
       public string GetCondition()
       {
           return string.Format("{2}{0} : {1}{3}", PKName, ItemId, ConditionStartChar, ConditionEndChar);
       }

       public Action CommitAction
       {
           get;
           set;
       }

       public Action RollbackAction
       {
           get;
           set;
       }
    }
}
