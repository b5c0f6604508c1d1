/*
 * Implements the OR step of a plan by taking the union of the integer key lists of its child plan
 * results. The cost estimate grows with the row counts accumulated so far.
 */
using PRISAREN.Common.Operation.Logical;
using PRISAREN.Common.Operation.Parsing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRISAREN.Common.Operation.Plan
{
    public class UnionPlanItem : PlanItemBase
    {

        /// <summary>
        /// A null or empty list is ignored and the other list is returned as the same instance.
        /// Otherwise the longer list is copied whole, with any duplicates, and the shorter list's
        /// items are appended if not yet seen, using a HashSet for lookups. [1,2,3] and [3,4] give
        /// [1,2,3,4].
        /// </summary>
        public List<int> Union(List<int> list1, List<int> list2)
        {
            if (list1 == null || list1.Count==0)
            {
                return list2;
            }
            else if (list2 == null || list2.Count==0)
            {
                return list1;
            }
            List<int> result = null;
            HashSet<int> uniqList = null;
            if (list1.Count > list2.Count)
            {
                result = new List<int>(list1);
                uniqList = new HashSet<int>(list1);
                foreach (var item in list2)
                {
                    if (!uniqList.Contains(item))
                    {
                        result.Add(item);
                        uniqList.Add(item);
                    }
                }
            }
            else
            {
                result = new List<int>(list2);
                uniqList = new HashSet<int>(list2);
                foreach (var item in list1)
                {
                    if (!uniqList.Contains(item))
                    {
                        result.Add(item);
                        uniqList.Add(item);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The children have already run in PlanItemBase.Execute. Children with a null result or
        /// null keys are skipped, and with fewer than two children Keys is set to null.
        /// </summary>
        protected override void Execute(PlanItemContext result)
        {
            List<int> data = null;
            if (ResourcePlans.Count > 1)
            {
                for (int i = 0; i < ResourcePlans.Count; i++)
                {
                    var childResult = result.Context.GetPlanItemResult(ResourcePlans[i]);
                    if (childResult != null && childResult.Keys!=null)
                    {
                        if (data == null)
                        {
                            data = childResult.Keys;
                        }
                        else
                        {
                            data = Union(data, childResult.Keys);
                        }

                    }
                }
            }
            result.Keys = data;
        }

        /// <summary>
        /// Each child adds its rows times the running row count to Cost and CPUCost, and then adds
        /// its rows to RowCount. Starting from zero, children with 10 and 20 rows add 0 and then
        /// 200 to Cost and end with RowCount 30.
        /// </summary>
        protected override void CalculateCost(PlanItemEstimation planContext)
        {
            foreach (var child in planContext.ChildItems)
            {
                planContext.Cost = planContext.Cost + ((child.RowCount * planContext.RowCount));
                planContext.CPUCost = planContext.CPUCost + child.RowCount * planContext.RowCount;
                planContext.RowCount = planContext.RowCount + child.RowCount;
            }
        }
    }
}
