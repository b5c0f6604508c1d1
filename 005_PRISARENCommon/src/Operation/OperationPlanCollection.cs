/*
 * Groups alternative OperationPlans for one search element and picks the cheapest. Add calls
 * Validate on each plan's root item and keeps the plan only if the root reports Available.
 * GetOptimumPlan costs every kept plan with the same parameters and returns the PlanContext whose
 * root estimation has the lowest Cost.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PRISAREN.Common.Operation.Parsing;

namespace PRISAREN.Common.Operation
{
    public class OperationPlanCollection : ICollection<OperationPlan>
    {
        #region "Variables"
        List<OperationPlan> _items;
        #endregion

        #region "Properties"
        public SearchElement Element { get; set; }

         List<OperationPlan> Items
        {
            get
            {
                if (_items == null)
                {
                    _items = new List<OperationPlan>();
                }
                return _items;
            }
        }
        #endregion
        #region "Methodss"

        /// <summary>
        /// The strict greater-than keeps the first plan on ties: costs 5, 3, 3 pick the second
        /// plan. An empty collection returns null.
        /// </summary>
        public PlanContext GetOptimumPlan(QueryParameterCollection parameters)
        {
            PlanContext rt = null;

            foreach(OperationPlan plan in Items)
            {
                PlanContext context = plan.CalculateCost(parameters);

                if(rt == null || rt.RootEstimation.Cost > context.RootEstimation.Cost)
                {
                    rt = context;
                }
            }

            return rt;
        }

        public int Count
        {
            get
            {
                return Items.Count;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                // Reports read-only even though Add, Remove and Clear change the list.
                return true;
            }
        }

        public void Add(OperationPlan item)
        {
            // Null plans and plans without a root item are ignored without error, as are plans
            // whose root is not Available after validation.
            if (item != null && item.RootPlanItem != null)
            {
                item.RootPlanItem.Validate();

                if (item.RootPlanItem.Available)
                {
                    Items.Add(item);
                }
            }
        }

        public void Clear()
        {
            Items.Clear();
        }

        public bool Contains(OperationPlan item)
        {
            return Items.Contains(item);
        }

        public void CopyTo(OperationPlan[] array, int arrayIndex)
        {
            Items.CopyTo(array, arrayIndex);
        }

        public IEnumerator<OperationPlan> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        public bool Remove(OperationPlan item)
        {
            return Items.Remove(item);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Items.GetEnumerator();
        }


        #endregion
    }
}
