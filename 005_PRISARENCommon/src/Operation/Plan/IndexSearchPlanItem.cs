/*
 * Answers a search through a stored index definition. Elements maps index field names to the
 * filter and join elements that constrain them. Validate accepts the step only if the search
 * operator allows index search and every index field, in order, has elements. CalculateCost turns
 * those elements into an IndexSearchRequest holding seek values, range or prefix bounds and join
 * estimations. Execute then runs that request against the collection's index data to get keys.
 * Covered elements are flagged as indexed and recorded in the plan context so the operators do not
 * evaluate them again.
 */
using PRISAREN.Common.Cahcing;
using PRISAREN.Common.Configuration;
using PRISAREN.Common.Operation.Logical;
using PRISAREN.Common.Operation.Parsing;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PRISAREN.Common.Operation.Plan
{
    public class IndexSearchPlanItem : PlanItemBase
    {
        private IndexData _indexData;
        public IndexDefinition Index { get; set; }
        /// <summary>
        /// Loaded lazily from the element's collection on first access. It stays null when the
        /// collection is null.
        /// </summary>
        public IndexData IndexData
        {
            get
            {
                if (_indexData==null)
                {
                    _indexData = Element.DataCollection?.GetIndex(Index, false);
                }
                return _indexData;
            }
        }
        private Dictionary<string, List<ElementBase>> _elements;
        public Dictionary<string,List<ElementBase>> Elements {
            get {
                if (_elements==null)
                {
                    _elements = new Dictionary<string, List<ElementBase>>();
                }
                return _elements;
            } }

        /// <summary>
        /// The first registration for a field wins. A null list, or a field that already has
        /// elements, returns false and flags nothing.
        /// </summary>
        public bool AddElement(string field,List<ElementBase> elements)
        {
            if (elements!=null && !Elements.ContainsKey(field))
            {
                Elements[field] = elements;
                foreach (var element in elements)
                {
                    element.IndexedProperty = true;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Fields are walked in index order and the walk stops at the first uncovered field. For an
        /// index on (A, B, C) with elements for A and C only, the count is 1, so the step is
        /// rejected. Joins on covered fields become parent elements.
        /// </summary>
        public override void Validate()
        {
            if (Index != null && Element.Operator.ValidateIndexSearch(Element.ChildElements))
            {
                var fieldCountCanUseIndex = 0;
                for (int i = 0; i < Index.Fields.Count; i++)
                {
                    var field = Index.Fields[i];
                    if (Elements.ContainsKey(field.FieldName))
                    {
                        foreach (var element in Elements[field.FieldName])
                        {
                            if (element is JoinElement)
                            {
                                ParentElements.Add(element as JoinElement);
                            }
                        }
                        fieldCountCanUseIndex++;
                    }
                    else
                    {
                        break;
                    }
                }
                if (fieldCountCanUseIndex != Index.Fields.Count)
                {
                    Available = false;
                    return;
                }
            }
            else
            {
                Available = false;
            }

        }

        /// <summary>
        /// This relies on CalculateCost having stored an IndexRequest on the estimation. Joins are
        /// executed before CreateKeys so that their keys can feed the lookup keys.
        /// </summary>
        protected override void Execute(PlanItemContext result)
        {

            if (IndexData!=null && result.Estimation.IndexRequest!=null)
            {
                result.Estimation.IndexRequest.ExecuteJoins(result);
                result.Estimation.IndexRequest.CreateKeys();
                result.Keys = IndexData.GetValues(result.Estimation.IndexRequest, result.Context.TransactionId);
            }
            // Recording covered elements as executed makes the And and Or operators skip them
            // during item filtering.
            foreach (var item in Elements.Values)
            {
                foreach (var element in item)
                {
                    result.Context.AddExecutedElements(element.ElementId);
                }
            }
        }

        /// <summary>
        /// A fresh request is built on each call. Field position i is passed to AddValue and
        /// AddJoin so values line up with the index columns. The loop stops at the first field that
        /// has no elements.
        /// </summary>
        protected override void CalculateCost(PlanItemEstimation context)
        {
            context.IndexRequest = new IndexSearchRequest();
            context.IndexRequest.FieldCount = Index.Fields.Count;
            for (int i = 0; i < Index.Fields.Count; i++)
            {
                var field = Index.Fields[i];
                if (!Elements.ContainsKey(field.FieldName))
                {
                    break;
                }
                foreach (var element in Elements[field.FieldName])
                {
                    if (element!=null)
                    {
                        if(element is FilterElement)
                        {
                            var filterElement = element as FilterElement;
                            var valElement = filterElement.GetValue(context.Parameters);
                            if (valElement!=null)
                            {
                                // Operators configured by parameter decide per value: seekable
                                // values become exact keys, prefix-searchable values become start
                                // and end bounds, and anything else sets the cost to MaxValue so
                                // this plan loses.
                                if (filterElement.Operator.ConfigureByParameter)
                                {
                                    if (valElement is JValue)
                                    {
                                        if (filterElement.Operator.CanSeek((JValue)valElement))
                                        {
                                            context.IndexRequest.AddValue(i, field.GetValue(valElement as JValue));
                                        }
                                        else if (filterElement.Operator.CanSearchStartWith((JValue)valElement))
                                        {
                                            var str = (string)((JValue)valElement).Value;
                                            // The last character is dropped and the remaining
                                            // UTF-8 bytes serve as both start and end point; a
                                            // value "abcd" gives the bytes of "abc".
                                            context.IndexRequest.StartPoint = Encoding.UTF8.GetBytes(str.Substring(0, str.Length - 1));
                                            context.IndexRequest.EndPoint = context.IndexRequest.StartPoint;
                                            context.IndexRequest.StartWith = true;
                                        }
                                        else
                                        {
                                            context.Cost = double.MaxValue;
                                            // This break leaves only the loop over this field's
                                            // elements and the outer field loop continues, but the
                                            // MaxValue cost prevents SetEstimatedCost from running
                                            // below.
                                            break;
                                        }
                                    }
                                    else if (valElement is JArray)
                                    {
                                        foreach (JValue val in valElement as JArray)
                                        {
                                            if (val!=null)
                                            {
                                                if (filterElement.Operator.CanSeek(val))
                                                {
                                                    context.IndexRequest.AddValue(i, field.GetValue(val));
                                                }
                                                else if (filterElement.Operator.CanSearchStartWith(val))
                                                {
                                                    var str = (string)val.Value;
                                                    context.IndexRequest.StartPoint = Encoding.UTF8.GetBytes(str.Substring(0, str.Length - 1));
                                                    context.IndexRequest.EndPoint = context.IndexRequest.StartPoint;
                                                    context.IndexRequest.StartWith = true;
                                                }
                                                else
                                                {
                                                    context.Cost = double.MaxValue;
                                                    // Here break exits only the loop over the array
                                                    // values.
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    
                                }
                                else
                                {
                                    // For other operators, Seek adds the single value, or each
                                    // array entry, as an exact key at position i. Range operators
                                    // take a single value as the start and/or end bound, with
                                    // inclusiveness taken from Include. Array values are ignored
                                    // for ranges.
                                    if (filterElement.Operator.Seek)
                                    {
                                        if (valElement is JValue)
                                        {
                                            context.IndexRequest.AddValue(i, field.GetValue(valElement as JValue));
                                        }else if (valElement is JArray)
                                        {
                                            foreach (JValue val in valElement as JArray)
                                            {
                                                if (val!=null)
                                                {
                                                    context.IndexRequest.AddValue(i, field.GetValue(val));
                                                }
                                            }
                                        }
                                    }else if ((filterElement.Operator.StartWith || filterElement.Operator.EndWith) && valElement is JValue)
                                    {
                                        if(filterElement.Operator.StartWith)
                                        {
                                            context.IndexRequest.StartPoint = field.GetValue(valElement as JValue);
                                            context.IndexRequest.IncludeStart = filterElement.Operator.Include;
                                        }
                                        if (filterElement.Operator.EndWith)
                                        {
                                            context.IndexRequest.EndPoint = field.GetValue(valElement as JValue);
                                            context.IndexRequest.IncludeEnd = filterElement.Operator.Include;
                                        }
                                    }
                                }
                            }

                        }else if(element is JoinElement)
                        {
                            // A join on this field contributes the related plan's root estimation
                            // as the join at position i.
                            var joinResult=context.Context.AddRelatedEstimation(context,element as JoinElement);
                            if (joinResult!=null && joinResult.RootEstimation!=null)
                            {
                                context.IndexRequest.AddJoin(i,joinResult.RootEstimation);
                            }
                        }
                    }
                }
            }
            // Only a viable request is costed, and only then are its elements marked as
            // cost-calculated. A rejected plan therefore leaves those elements counted in other
            // plans' selectivity estimates.
            if (context.Cost < Double.MaxValue)
            {
                context.IndexRequest.SetEstimatedCost(this.IndexData, context);
                foreach (var item in this.Elements.Values)
                {
                    foreach (var element in item)
                    {
                        context.Context.AddCostCalculatedElements(element.ElementId);
                    }
                }
            }
        }
        /// <summary>
        /// The index name is appended so candidate plans that use different indexes can be told
        /// apart.
        /// </summary>
        public override string GetDefinition()
        {
            return $"{base.GetDefinition()} ({Index.Name})";
        }
    }
}
