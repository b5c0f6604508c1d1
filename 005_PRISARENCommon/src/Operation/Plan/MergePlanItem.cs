/*
 * Implements the AND step of a plan by intersecting the integer key lists of its child plan
 * results. The cost estimate treats each child's row count as an independent fraction of the
 * collection.
 */
using PRISAREN.Common.Operation.Logical;
using PRISAREN.Common.Operation.Parsing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRISAREN.Common.Operation.Plan
{
    public class MergePlanItem : PlanItemBase
    {

        /// <summary>
        /// A null list places no restriction, so the other list is returned as the same instance.
        /// Otherwise the shorter list is walked in order (list1 when the lengths are equal) and
        /// each item is searched for linearly in the other. [1,2,3,4] and [4,2] give [4,2].
        /// Duplicates in the walked list are kept.
        /// </summary>
        public List<int> Merge(List<int> list1,List<int> list2)
        {

            if (list1 == null)
            {
                return list2;
            }
            else if (list2==null)
            {
                return list1;
            }
            List<int> result = new List<int>();

            if (list1.Count > list2.Count)
            {
                foreach (var item2 in list2)
                {
                    foreach (var item1 in list1)
                    {
                        if (item1.Equals(item2))
                        {
                            result.Add(item1);
                            break;
                        }
                    }
                }
            }
            else
            {
                foreach (var item1 in list1)
                {
                    foreach (var item2 in list2)
                    {
                        if (item2.Equals(item1))
                        {
                            result.Add(item2);
                            break;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The children have already run in PlanItemBase.Execute, so their results are read from
        /// the context. Children with a null result or null keys are ignored rather than treated as
        /// empty. With fewer than two children, Keys is set to null.
        /// </summary>
        protected override void Execute(PlanItemContext result)
        {
            List<int> data = null;
            if (ResourcePlans.Count>1)
            {
               
                for (int i = 0; i < ResourcePlans.Count; i++)
                {
                    var childResult = result.Context.GetPlanItemResult(ResourcePlans[i]);
                    if (childResult!=null && childResult.Keys!=null)
                    {
                        if (data==null)
                        {
                            data = childResult.Keys;
                        }
                        else
                        {
                            data=Merge(data, childResult.Keys);
                        }
                        
                    }
                }
            }
            result.Keys = data;
        }

        /// <summary>
        /// The first child's rows divided by the collection size give the starting fraction. Each
        /// later child with a non-zero row count multiplies that fraction by its rows divided by
        /// the collection size. The row estimate is the final fraction times the collection size,
        /// and CPUCost reflects the last non-zero child. At least one child estimation must exist.
        /// </summary>
        protected override void CalculateCost(PlanItemEstimation context)
        {
            var extraRecordCount = context.ChildItems[0].RowCount / context.Context.Collection.Count;
           
            for (int i = 1; i < context.ChildItems.Count; i++)
            {
                var childItem= context.ChildItems[i];
                if (childItem.RowCount!=0)
                {
                    context.CPUCost = childItem.RowCount * extraRecordCount;
                    extraRecordCount = (extraRecordCount * childItem.RowCount) / context.Context.Collection.Count;
                }
            }                  
            context.Cost = context.Cost + context.CPUCost;
            context.RowCount = extraRecordCount * context.Context.Collection.Count;
        }
    }
}
