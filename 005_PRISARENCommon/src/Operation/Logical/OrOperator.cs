/*
 * Implements logical OR over a search element's children. Operate accepts an item as soon as one
 * child accepts it or has already been executed by a plan step. Selectivity is the largest child
 * percentage. Index search is allowed only when every child can use an index. GetMatchAlgorithm
 * returns UnionPlanItem, which combines the child key lists.
 */
using PRISAREN.Common.Framework;
using PRISAREN.Common.Operation.Parsing;
using System.Collections.Generic;
using PRISAREN.Common.Operation.Plan;

namespace PRISAREN.Common.Operation.Logical
{
    public class OrOperator : LogicalOperatorBase
    {
        public static string OperatorCode= "*or";
        public override string Code => OrOperator.OperatorCode;

        public override bool IndexSearchForAllFilters => true;

        public override bool Operate(JsonObject item, SearchElement searchElement, PlanContext context)
        {
            if (searchElement.ChildElements != null)
            {
                foreach (var element in searchElement.ChildElements)
                {
                    if (element != null)
                    {
                        // Unlike AND, an already executed child counts as a match here rather than
                        // being skipped. If there are no children, or only null children, nothing
                        // matches and the method returns false.
                        if (context.IsElementExecuted(element.ElementId) || element.FilterItem(item, context))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Only deduplicates. Alternatives in an OR cannot make each other unsatisfiable, so this
        /// never returns false.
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
        /// A union keeps at least as many rows as its widest branch, so this takes the maximum;
        /// children at 40 and 15 give 40. A null or empty child list gives 100. Children that are
        /// all already costed give 0, because total was reset before the loop.
        /// </summary>
        public override int GetSelectivityPercentage(SearchElement element, PlanContext context)
        {
            int total = 100;
            if (element.ChildElements != null && element.ChildElements.Count >0)
            {
                total = 0;
                foreach (var childElement in element.ChildElements)
                {
                    if (childElement != null && !context.IsCostCalculated(childElement.ElementId))
                    {
                        var val = childElement.GetSelectivityPercentage(context);
                        if (total < val)
                        {
                            total = val;
                        }
                    }
                }
            }
            return total;
        }
        /// <summary>
        /// A single unindexed branch would need to be scanned anyway. Every child must therefore be
        /// indexed itself, or be a nested SearchElement whose own operator accepts its children for
        /// index search. An empty list returns true.
        /// </summary>
        public override bool ValidateIndexSearch(List<ElementBase> elements)
        {
            foreach (var item in elements)
            {
                if (!item.IndexedProperty)
                {
                    if (!(item is SearchElement && ((SearchElement)item).Operator.ValidateIndexSearch(((SearchElement)item).ChildElements)))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public override PlanItemBase GetMatchAlgorithm()
        {
            return new UnionPlanItem();
        }
    }
}
