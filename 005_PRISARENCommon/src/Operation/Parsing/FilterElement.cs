/*
 * Leaf node of the query tree that tests one property path against one named query parameter using
 * a filter operator. It resolves the parameter through the query's parameter collection, splits
 * and caches the path, and runs the operator's Filter on each item. It also gives the planner cost
 * and selectivity figures, and offers helpers that detect duplicate or contradictory filters on
 * the same property.
 */
using PRISAREN.Common.Cahcing;
using PRISAREN.Common.Framework;
using PRISAREN.Common.Operation.Filters;
using PRISAREN.Common.Operation.Plan;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace PRISAREN.Common.Operation.Parsing
{
    public class FilterElement : ElementBase
    {
        private string[] _properies;
        public JToken GetValue(QueryParameterCollection parameterCollection)
        {
            return parameterCollection.GetValue(ParameterName);
        }

        public bool InActive { get; set; }

        public new FilterOperatorBase Operator
        {
            get
            {
                // Returns null when the assigned operator is not a filter operator.
                // FilterOperator, by contrast, casts and throws InvalidCastException in that case.
                return base.Operator as FilterOperatorBase;
            }
            set
            {
                base.Operator = value;
            }
        }

        public FilterOperatorBase FilterOperator
        {
            get
            {
                return (FilterOperatorBase)base.Operator;
            }
        }

        public string PropertyName { get; set; }

        public string Property
        {
            get
            {
                if (!string.IsNullOrEmpty(PropertyName))
                {
                    return PropertyName;
                }
                return null;
            }
        }

        /// <summary>
        /// Split once and cached, so a later change to PropertyName does not refresh the segments.
        /// </summary>
        public string[] Properies
        {
            get
            {
                if (_properies == null)
                {
                    _properies = PropertyName.Split(QueryOperation.PropertySplit);
                }
                return _properies;
            }
        }

        public string ParameterName { get; set; }

        /// <summary>
        /// Both parameter values must be scalars, so array values never count as equal.
        /// </summary>
        public bool Equals(FilterElement element, QueryParameterCollection parameters)
        {
            if (element != null)
            {
                var value = GetValue(parameters);
                var evalue = element.GetValue(parameters);
                if (value != null && value is JValue && evalue != null && evalue is JValue)
                {
                    return element.Property == Property &&
                        element.OperatorCode == OperatorCode &&
                        ((JValue)value).CompareTo(((JValue)evalue)) == 0;
                }
            }
            return false;
        }

        /// <summary>
        /// On the same property, each filter's value must satisfy the other filter. For a&lt;3
        /// against a&gt;5, Greater's Compare(3, 5) is false, so the pair is reported as a conflict.
        /// For a&gt;=4 against a&lt;=4, both tests pass and no conflict is reported. Operators that
        /// set ReadData are not tested.
        /// </summary>
        public bool CheckConflict(FilterElement filterElement, QueryParameterCollection parameters)
        {
            if (filterElement != null)
            {
                if (filterElement.Property == Property)
                {
                    //a>4 and a <4
                    var value = GetValue(parameters);
                    var evalue = filterElement.GetValue(parameters);
                    if (value != null && evalue != null && value is JValue && evalue is JValue)
                    {
                        if (!filterElement.Operator.ReadData && !filterElement.Operator.Compare((JValue)value, (JValue)evalue) ||
                            !Operator.ReadData && !Operator.Compare((JValue)evalue, (JValue)value))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        public override bool FilterItem(JsonObject item, PlanContext context)
        {
            return Operator.Filter(item, this, context);
        }

        public override int FilterCostPerItem(PlanContext context)
        {
            // The cost is the path depth plus the parameter length reported by GetValueLen: two
            // segments and a length of 3 give 5. Once the context has recorded this element's
            // cost, the result is 0, so the element is not charged twice.
            if (Properies != null && !context.IsCostCalculated(ElementId))
            {
                return Properies.Length + context.Parameters.GetValueLen(ParameterName);
            }
            return 0;
        }

        public override int GetSelectivityPercentage(PlanContext context)
        {
            return context.Collection.GetSelectivityPercentage(PropertyName, GetValue(context.Parameters));
        }

        public List<JValue> GetPropertyValue(JsonObject item)
        {
            return GetPropertyValue(item, Properies);
        }
    }
}
