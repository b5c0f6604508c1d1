/*
 * Resolves rows directly by integer key instead of scanning. Add records filter and join elements
 * and flags each one as index-covered. Validate decides whether the step is usable and which
 * parent elements must be estimated with it. Execute gathers keys from seekable filters, then adds
 * keys from the join results already stored in the plan context. CalculateCost adds the related
 * parents' row counts plus one unit of rows, cost and CPU cost per key.
 */
using PRISAREN.Common.Cahcing;
using PRISAREN.Common.Operation.Logical;
using PRISAREN.Common.Operation.Parsing;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRISAREN.Common.Operation.Plan
{
    public class ClusteredSearch : PlanItemBase
    {
        private List<FilterElement> _filters;
        private List<FilterElement> Filters {
            get
            {
                if (_filters==null)
                {
                    _filters = new List<FilterElement>();
                }
                return _filters;
            }
        }
        private List<JoinElement> _joins;
        private List<JoinElement> Joins
        {
            get
            {
                if (_joins == null)
                {
                    _joins = new List<JoinElement>();
                }
                return _joins;
            }
        }

        /// <summary>
        /// Every element passed in is flagged IndexedProperty, including elements that are neither
        /// filters nor joins.
        /// </summary>
        public void Add(List<ElementBase> elements)
        {
            foreach (var element in elements)
            {
                if (element is FilterElement)
                {
                    Filters.Add((FilterElement)element);
                }else if (element is JoinElement)
                {
                    Joins.Add((JoinElement)element);
                }
                element.IndexedProperty = true;
            }
        }
        /// <summary>
        /// Filters take precedence: joins count only when there are no filters, and the element's
        /// own parent counts only when there are neither. Any filter whose operator cannot seek
        /// makes the step unavailable, but the loop keeps going.
        /// </summary>
        public override void Validate()
        {
            if (!Element.ValidateIndexSearch())
            {
                Available = false;
                return;
            }
            if (Filters.Count>0)
            {
                foreach (var filter in Filters)
                {
                    if (filter!=null && !filter.Operator.Seek)
                    {
                        Available = false;
                    }
                }
            }else if (Joins.Count>0)
            {
                foreach (var join in Joins)
                {
                    if (join!=null)
                    {
                        // Recorded joins become parent elements, whose related estimations
                        // CalculateCost adds into this step's row count.
                        ParentElements.Add(join);
                    }
                }
            }else if (Element is JoinElement)
            {
                ParentElements.Add(Element.Parent);
            }
            else
            {
                Available = false;
            }
        }

        /// <summary>
        /// Only JSON integers, which Newtonsoft holds as Int64, become keys; a value [3, "x", 7]
        /// yields [3, 7]. Convert.ToInt32 throws OverflowException for values outside the int
        /// range. Context is optional: cost estimation passes none, so no filter is marked executed
        /// during planning.
        /// </summary>
        private List<int> GetKeys(QueryParameterCollection parameters,PlanContext context=null)
        {
            List<int> keys = new List<int>();
            foreach (var item in Filters)
            {
                if (item != null)
                {
                    if (item.Operator.Seek)
                    {
                        var val = item.GetValue(parameters);
                        if (val != null)
                        {
                            if (val is JValue && (((JValue)val).Value) is Int64)
                            {
                                keys.Add(Convert.ToInt32(((JValue)val).Value));
                            }
                            else if (val is JArray)
                            {
                                foreach (JValue jval in val as JArray)
                                {
                                    if (jval!=null && jval.Value is Int64)
                                    {
                                        keys.Add(Convert.ToInt32(jval.Value));
                                    }
                                }
                            }

                            // Marking the filter executed makes the And and Or operators skip it
                            // when items are filtered later. This happens for any non-null value,
                            // even one that produced no integer keys.
                            context?.AddExecutedElements(item.ElementId);
                        }
                    }
                }
            }

            return keys;
        }

        /// <summary>
        /// Filter keys come first and keep their duplicates. Join keys are appended only when not
        /// already present, using a linear Contains check.
        /// </summary>
        protected override void Execute(PlanItemContext result)
        {


            var keyList = GetKeys(result.Context.Parameters,result.Context);
            foreach (var join in Joins)
            {
                if (join!=null)
                {
                    var joinResult = result.Context.GetChildRootResult(join.ElementId);
                    if (joinResult!=null && joinResult.Keys!=null)
                    {
                        foreach (var val in joinResult.Keys)
                        {
                            if (!keyList.Contains(val))
                            {
                                keyList.Add(val);
                            }
                        }
                    }
                }
            }
            if (keyList!=null)
            {
                result.Keys = keyList;
            }

        }

        /// <summary>
        /// Each parent's root estimation row count is added first, then the key count. A parent
        /// with 50 rows and 3 filter keys gives RowCount 53 and adds 3 to Cost and to CPUCost.
        /// </summary>
        protected override void CalculateCost(PlanItemEstimation context)
        {
            if (ParentElements !=null && ParentElements.Count>0)
            {
                foreach (var item in ParentElements)
                {
                    var relatedContext=context.Context.AddRelatedEstimation(context,item);
                    if (relatedContext!=null && relatedContext.RootEstimation!=null)
                    {
                        context.RowCount += relatedContext.RootEstimation.RowCount;
                    }
                }
            }
            var keyList = GetKeys(context.Parameters);
            if (keyList!=null)
            {
                context.RowCount = context.RowCount + keyList.Count;
                context.Cost = context.Cost + keyList.Count;
                context.CPUCost = context.CPUCost + keyList.Count;
            }
        }
    }
}
