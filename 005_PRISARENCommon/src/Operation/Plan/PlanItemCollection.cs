/*
 * Holds the candidate plan steps for a query. Each step except a full table scan is grouped by the
 * id of the search element it covers. The full table scan is kept separately as the fallback, and
 * a later one replaces an earlier one. GetAvailableItems returns only the steps of a group that
 * stayed available after validation.
 */
using PRISAREN.Common.Operation.Logical;
using PRISAREN.Common.Operation.Parsing;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PRISAREN.Common.Operation.Plan
{
    public class PlanItemCollection : ICollection<PlanItemBase>
    {
        private List<PlanItemBase> _items;
        private Dictionary<Guid, List<PlanItemBase>> _itemsByGroup;
        private List<PlanItemBase> Items {
            get {
                if (_items==null)
                {
                    _items = new List<PlanItemBase>();
                }
                return _items;
            }
            
        }
        private Dictionary<Guid, List<PlanItemBase>> ItemsByGroup {
            get {
                if (_itemsByGroup == null)
                {
                    _itemsByGroup = new Dictionary<Guid, List<PlanItemBase>>();
                }
                return _itemsByGroup;
            }
            
        }

        /// <summary>
        /// Distinct element ids in the order first added. The list stays null until the first step
        /// that is not a full table scan is added.
        /// </summary>
        public List<Guid> Elements { get; private set; }
        public FullTableScan FullTableScan { get; private set; }

        /// <summary>
        /// Returns a new list; an unknown id gives an empty one.
        /// </summary>
        public List<PlanItemBase> GetAvailableItems(Guid elementId)
        {
            var result = new List<PlanItemBase>();
            if (ItemsByGroup.ContainsKey(elementId))
            {
                foreach (var item in ItemsByGroup[elementId])
                {
                    if (item.Available)
                    {
                        result.Add(item);
                    }
                }
            }
            return result;
        }
        #region ICollection
        public int Count => Items.Count;

        public bool IsReadOnly => true;

        public void Add(PlanItemBase item)
        {

            Items.Add(item);
            // The full table scan is not grouped. Every other step must have a non-null Element,
            // since its ElementId is the group key.
            if (item is FullTableScan)
            {
                this.FullTableScan = item as FullTableScan;
            }
            else
            {
                if (!ItemsByGroup.ContainsKey(item.Element.ElementId))
                {
                    ItemsByGroup[item.Element.ElementId] = new List<PlanItemBase>();
                }
                ItemsByGroup[item.Element.ElementId].Add(item);
                if (Elements == null)
                {
                    Elements = new List<Guid>();
                }
                if (!Elements.Contains(item.Element.ElementId))
                {
                    Elements.Add(item.Element.ElementId);
                }
            }
        }

        public void Clear()
        {
            Items.Clear();
            ItemsByGroup.Clear();
        }

        public bool Contains(PlanItemBase item)
        {
            return Items.Contains(item);
        }

        public void CopyTo(PlanItemBase[] array, int arrayIndex)
        {
            Items.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// The step is removed from its element's group as well as from the main list, and the
        /// result reports removal from the main list.
        /// </summary>
        public bool Remove(PlanItemBase item)
        {
            if (ItemsByGroup.ContainsKey(item.Element.ElementId))
            {
                ItemsByGroup[item.Element.ElementId].Remove(item);
            }
            return Items.Remove(item);
        }
        public IEnumerator<PlanItemBase> GetEnumerator()
        {
            return ((IEnumerable<PlanItemBase>)this.Items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<PlanItemBase>)this.Items).GetEnumerator();
        }
        #endregion
    }
}
