/*
 * Base node of a parsed query tree. Each node holds an operator, a link to its parent search node
 * and a lazily created identifier that the plan context uses to key cached costs and filter
 * results. Subclasses supply the per-item test, the per-item cost and the selectivity estimate.
 * The shared helper reads the values at a multi-segment property path of a JSON item, fanning out
 * through nested objects and lists.
 */
using PRISAREN.Common.Cahcing;
using PRISAREN.Common.Configuration;
using PRISAREN.Common.Framework;
using PRISAREN.Common.Operation.Plan;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace PRISAREN.Common.Operation.Parsing
{
    public abstract class ElementBase
    {
        private Guid _elementId;
        private string _operatorCode;

        public abstract bool FilterItem(JsonObject item, PlanContext context);

        public abstract int FilterCostPerItem(PlanContext context);
        public abstract int GetSelectivityPercentage(PlanContext context);

        /// <summary>
        /// Created on first read and then fixed for the life of the node. SearchElement overrides
        /// it so a node can reuse its parent's identifier.
        /// </summary>
        public virtual Guid ElementId
        {
            get
            {
                if (_elementId == Guid.Empty)
                {
                    _elementId = System.Guid.NewGuid();
                }
                return _elementId;
            }
        }


        public string OperatorCode
        {
            get
            {
                // An explicitly assigned code wins. Otherwise the operator's own code is used, or
                // null when no operator is set.
                if (string.IsNullOrEmpty(_operatorCode))
                {
                    return Operator?.Code;
                }
                return _operatorCode;
            }
            set
            {
                _operatorCode = value;
            }
        }

        public SearchElement Parent { get; set; }


        public OperatorBase Operator { get; set; }


        public bool IndexedProperty { get; set; }


        public string ParemeterizedQuery { get; set; }

        public List<JValue> GetPropertyValue(JsonObject item, string itemProperty)
        {
            // A null or empty path yields null, not an empty list.
            if (!string.IsNullOrEmpty(itemProperty))
            {
                var props = itemProperty.Split(QueryOperation.PropertySplit);
                return GetPropertyValue(item, props);
            }
            return null;
        }

        /// <summary>
        /// Returns null only when the segment array is null. Otherwise the result is a list, which
        /// may be empty.
        /// </summary>
        public List<JValue> GetPropertyValue(JsonObject item, string[] props)
        {
            if (props != null)
            {
                var result = new List<JValue>();
                // A multi-segment path is walked level by level. Every segment except the last
                // gathers the next set of objects, so a path that passes through a list of three
                // objects continues from all three.
                if (props.Length > 1)
                {
                    var items = new List<JsonObject> { item };
                    List<JsonObject> nextItems = null;
                    for (var i = 0; i < props.Length; i++)
                    {
                        if (i < props.Length - 1)
                        {
                            nextItems = new List<JsonObject>();
                            foreach (var jsonObj in items)
                            {
                                // An intermediate value that is neither an object nor a list ends
                                // that branch of the walk.
                                var value = jsonObj[props[i]];
                                if (value is JsonObject)
                                {
                                    nextItems.Add((JsonObject)value);
                                }
                                else if (value is System.Collections.IList)
                                {
                                    foreach (var jsonObj1 in (System.Collections.IList)value)
                                    {
                                        if (jsonObj1 != null)
                                        {
                                            // List elements are cast to JsonObject, so lists on an
                                            // intermediate segment must hold objects.
                                            nextItems.Add((JsonObject)jsonObj1);
                                        }
                                    }
                                }
                            }
                            items = nextItems;
                        }
                        else
                        {
                            // At the last segment, scalar values are collected and arrays are
                            // flattened with their null entries skipped. If the first segment
                            // reaches two objects whose leaf values are 1 and [2, 3], the result
                            // is [1, 2, 3]. A missing leaf adds nothing here, unlike the
                            // single-segment case.
                            foreach (var jsonObj in items)
                            {
                                var value = jsonObj[props[i]];
                                if (value is JValue)
                                {
                                    result.Add((JValue)value);
                                }
                                else if (value is JArray)
                                {
                                    foreach (var jValue in (JArray)value)
                                    {
                                        if (jValue != null)
                                        {
                                            result.Add((JValue)jValue);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // A single-segment path returns one entry, which may be null when the property
                    // is absent; arrays are flattened and nested objects drop out.
                    var value = item[props[0]];
                    if (value is IList<JValue>)
                    {
                        foreach (var jValue in (IList<JValue>)value)
                        {
                            if (jValue != null)
                            {
                                result.Add(jValue);
                            }
                        }
                    }
                    else if (value == null || value is JValue)
                    {
                        result.Add((JValue)value);
                    }
                }
                return result;
            }
            return null;
        }

    }
}
