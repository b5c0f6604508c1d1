/*
 * Implements logical AND over a search element's children. Operate accepts an item only when every
 * child that has not already been executed by a plan step accepts it, and selectivity is the
 * smallest child percentage. ValidateFilters deactivates duplicate filters and fails on the first
 * conflicting pair. ValidateIndexSearch lets the planner use an index when any one child is
 * index-backed. GetMatchAlgorithm returns MergePlanItem, which intersects the key lists produced
 * by the child plans.
 */
using PRISAREN.Common.Framework;
using PRISAREN.Common.Operation.Parsing;
using System.Collections.Generic;
using PRISAREN.Common.Operation.Plan;

namespace PRISAREN.Common.Operation.Logical
{
    public class AndOperator : LogicalOperatorBase
    {
        public static string OperatorCode= "*and";
        public override string Code => AndOperator.OperatorCode;

        public override bool MultipleKeyIndex => true;

        public override bool Operate(JsonObject item, SearchElement element, PlanContext context)
        {
            if (element.ChildElements != null)
            {
                foreach (var childElement in element.ChildElements)
                {
                    if (childElement != null)
                    {
                        // Children already satisfied by an executed plan step, such as an index
                        // lookup, are skipped, so their condition is not evaluated again for each
                        // item.
                        if (!context.IsElementExecuted(childElement.ElementId))
                        {
                            if (!childElement.FilterItem(item, context))
                            {
                                // Returns on the first failing child. An element with no children,
                                // or only null children, passes every item.
                                return false;
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// An AND can keep no more rows than its most selective part, so this takes the minimum
        /// over children whose cost is not yet calculated; children at 40 and 15 give 15. It starts
        /// at 100, so with no eligible child everything counts as passing.
        /// </summary>
        public override int GetSelectivityPercentage(SearchElement element, PlanContext context)
        {
            int total = 100;
            if (element.ChildElements != null)
            {
                foreach (var childElement in element.ChildElements)
                {
                    if (childElement != null && !context.IsCostCalculated(childElement.ElementId))
                    {
                        var val = childElement.GetSelectivityPercentage(context);
                        if (total > val)
                        {
                            total = val;
                        }
                    }
                }
            }
            return total;
        }
        /// <summary>
        /// Each pair (i, j) with i &lt; j is compared once. A conflict between an active element
        /// and any later one makes the set unsatisfiable and returns false. An equal later element
        /// is marked InActive so it is not applied twice. Inactive elements are skipped only as the
        /// left side of a pair.
        /// </summary>
        public override bool ValidateFilters(List<FilterElement> elements, QueryParameterCollection parameters)
        {
            if (elements != null && elements.Count > 0)
            {
                for (int i = 0; i < elements.Count - 1; i++)
                {
                    for (int j = i + 1; j < elements.Count; j++)
                    {
                        if (!elements[i].InActive)
                        {
                            var result = elements[i].CheckConflict(elements[j], parameters);
                            if (result)
                            {
                                return false;
                            }
                            if (elements[i].Equals(elements[j]))
                            {
                                elements[j].InActive = true;
                            }
                        }

                    }
                }
            }
            return true;
        }

        /// <summary>
        /// One usable child is enough, because the remaining children are still checked item by
        /// item in Operate.
        /// </summary>
        public override bool ValidateIndexSearch(List<ElementBase> elements)
        {
            foreach (var item in elements)
            {
                if (item.IndexedProperty || (item is SearchElement && ((SearchElement)item).ValidateIndexSearch()))
                {
                    return true;
                }
            }
            return false;
        }

        public override PlanItemBase GetMatchAlgorithm()
        {
            return new MergePlanItem();
        }
    }
}
