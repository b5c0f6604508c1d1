/*
 * Base for operators that test one JSON item against a search element. Execute calls Operate only
 * when the element is a SearchElement and returns false otherwise. Subclasses also supply filter
 * and index-search checks, a match plan item and a selectivity percentage used during planning.
 */
using PRISAREN.Common.Framework;
using PRISAREN.Common.Operation.Parsing;
using PRISAREN.Common.Operation.Plan;
using System.Collections.Generic;

namespace PRISAREN.Common.Operation
{
    public abstract class LogicalOperatorBase : OperatorBase
    {
        public abstract bool Operate(JsonObject item, SearchElement element, PlanContext context);
        public abstract bool ValidateFilters(List<FilterElement> filters, QueryParameterCollection parameters);
        public abstract bool ValidateIndexSearch(List<ElementBase> elements);
        public abstract PlanItemBase GetMatchAlgorithm();

        /// <summary>
        /// The base always reports false here and in IndexSearchForAllFilters; subclasses override
        /// to return true.
        /// </summary>
        public virtual bool MultipleKeyIndex
        {
            get
            {
                return false;
            }
        }

        public virtual bool IndexSearchForAllFilters
        {
            get
            {
                return false;
            }
        }

        public abstract int GetSelectivityPercentage(SearchElement element, PlanContext context);

        public override bool Execute(JsonObject item, ElementBase element, PlanContext context)
        {
            // A null or non-search element short-circuits to false, so Operate always receives a
            // non-null SearchElement.
            return element != null && element is SearchElement && this.Operate(item, (SearchElement)element, context);
        }
    }
}
