/*
 * Collects the pending changes for one typed DataSet, keyed by item id. AddItem assigns ids to new
 * items and merges repeated changes to the same id. For items that are not being deleted, it also
 * walks the configured foreign-key paths: each referenced object's id is copied into the owning
 * foreign-key property, and any pending change of that object is attached as a related item, so it
 * executes before the item that refers to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using PRISAREN.Client.Framework;
using PRISAREN.Client.Framework.Enum;
using System.Reflection;
using PRISAREN.Client.Configuration;
using PRISAREN.Client.Cache;
using System.Collections;

namespace PRISAREN.Client.Transaction
{
    public class ChangeSet<T> : ChangeSetBase
    {
        public DataSet<T> DataSet { get; set; }
       
        public override DataSetConfiguration Configuration
        {
            get
            {
                // Without a DataSet there is no configuration, and null is returned.
                if(DataSet == null)
                {
                    return null;
                }
                return DataSet.Configuration;
            }
        }

        public ChangeItem AddItem(T item, ChangeState state)
        {
            int itemId = DataSet.GetIdentity(item);
            if (state == ChangeState.Added)
            {
                // An item marked as added that already has a positive id is refused with null;
                // otherwise it receives the next id from the DataSet's sequence.
                if (itemId > 0)
                {
                    return null;
                }
                itemId = DataSet.SetIdentitySequence(item);
                
            }

            // An id of zero means the item cannot be tracked, so nothing is recorded.
            if (itemId == 0)
            {
                return null;
            }
            ChangeItem existingItem;
            if (EntiriesById.TryGetValue(itemId, out existingItem))
            {
                if (state == ChangeState.Deleted)
                {
                    // Deleting an item that is still pending as added cancels both changes. For
                    // example, adding an item with id 0 gives it id 7; a later delete finds the
                    // Added entry at 7, removes it, and returns null.
                    if (existingItem.State == ChangeState.Added)
                    {
                        RemoveEntry(existingItem);
                        return null;
                    }
                    else if (existingItem.State == ChangeState.Changed)
                    {
                        existingItem.State = state;
                    }
                }
                // In every other repeat, the existing entry is returned unchanged, for example a
                // change to an item already pending as added.
                return existingItem;
            }

            List<ChangeItem> relatedChanges=null; 
            // Deleted items skip the foreign-key walk, so they get no related items and their key
            // properties are not rewritten.
            if (state != ChangeState.Deleted)
            {
                relatedChanges = SetFkProperties(item);
            }

            // A change to an item listed in LoadedByParent is recorded as an insert instead of an
            // update.
            if (LoadedByParent.Contains(itemId) && state == ChangeState.Changed)
            {
                state = ChangeState.Added;
            }
            var changeItem = new ChangeItem(this) { Item = item, State = state, ItemId = itemId};

            if (relatedChanges != null)
            {
                foreach (var chg in relatedChanges)
                {
                    changeItem.AddRelatedItems(chg);
                }                
            }

            EntiriesById[changeItem.ItemId] = changeItem;

            return changeItem;

        }

        /// <summary>
        /// Reads the item's id and, when it is zero and setidentity is true, assigns the next id
        /// from the sequence.
        /// </summary>
        private int GetIdentity(T item, bool setidentity)
        {
            int itemId = DataSet.GetIdentity(item);
            if(itemId == 0 && setidentity)
            {
                itemId = DataSet.SetIdentitySequence(item);
            }
            return itemId;
        }

        private List<ChangeItem> SetFkProperties(T item)
        {
            List<ChangeItem> relatedChanges = new List<ChangeItem>();
            if ( item != null )
            {
                foreach(FkConfiguration p in DataSet.Configuration.FkDefinitions.Values)
                {

                   // Definitions without a key property, a definition or a property path are
                   // skipped.
                   if(p.FkProperty == null || p.Definition == null || p.Definition.PropertyList == null)
                   {
                       continue;
                   }
                    SetFkProperty(item, DataSet.Configuration.ModelType, p, 0, relatedChanges);
                }
            }
            return relatedChanges;

        }

        /// <summary>
        /// Walks the definition's property path from startindex. A missing property or a null value
        /// ends the walk silently. A generic-typed value is treated as a collection: the walk
        /// restarts for each non-null element at the next path segment, using that element's
        /// runtime type.
        /// </summary>
        private void SetFkProperty(object currentInstance, Type currenttype, FkConfiguration fkproperty, int startindex, List<ChangeItem> relatedChanges)
        {
            PropertyInfo currentprop = null;
            object parentInstance = currentInstance;
            
            for (int i = startindex; i < fkproperty.Definition.PropertyList.Length; i++)
            {
                currentprop = ConfigManager.GetInstance().GetProperty(currenttype, fkproperty.Definition.PropertyList[i]);
                if(currentprop == null)
                {
                    return;
                }
                currenttype = currentprop.PropertyType;
                parentInstance = currentInstance;
                currentInstance = currentprop.GetValue(currentInstance, null);
                if(currentInstance == null)
                {
                    return;
                }
                if (currenttype.IsGenericType)
                {
                    IEnumerable itemlist = currentInstance as IEnumerable;
                    if (itemlist != null)
                    {
                        foreach (var item in itemlist)
                        {
                            if (item != null)
                            {
                                // When the element sits at the end of the path, the loop does not
                                // run in the recursive call, so the element is both the referenced
                                // object and the owner of the key property.
                                SetFkProperty(item, item.GetType(), fkproperty, i + 1, relatedChanges);
                            }
                        }
                    }
                    return;
                }
            }
            // After the walk, currentInstance is the referenced object and parentInstance is the
            // object that holds the key property; the key property must be an int or a nullable
            // int.
            int? value = (int?)fkproperty.FkProperty.GetValue(parentInstance, null);
            ChangeItem changeItem;
            int fkid = this.DataSet.DataSource.GetItemIdentity(fkproperty.Definition.CollectionName, currentInstance, out changeItem);
           
            
            // A pending change of the referenced object becomes a related item, so its insert or
            // update is sent first.
            if(changeItem != null)
            {
                relatedChanges.Add(changeItem);
            }
            if(fkid != 0)
            {
                // The key is written only when the looked-up id is non-zero and differs from the
                // current value or the current value is null.
                if(!value.HasValue || value.Value != fkid)
                {
                    fkproperty.FkProperty.SetValue(parentInstance, fkid);
                }
            }

        }

        private void RemoveEntry(ChangeItem item)
        {
            if(EntiriesById.ContainsKey(item.ItemId))
            {
                EntiriesById.Remove(item.ItemId);
            }
        }

    }


}
