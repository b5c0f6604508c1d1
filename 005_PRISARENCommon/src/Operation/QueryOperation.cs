/*
 * Turns a search request into a chosen execution plan. The request's JSON condition is parsed into
 * a tree of SearchElement nodes: logical elements for keys that are empty or start with '*',
 * JoinElement nodes for path segments that are foreign keys, and FilterElement leaves. Each
 * literal is registered as a request parameter and replaced in the JSON by its name. Parsed trees
 * are cached per collection definition id and parameterized condition. Candidate plans, a full
 * table scan plus filter plans over combinations of index items, are cached per collection name
 * and parameterized query. GetOperationPlan then stores the optimum PlanContext on the request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Communication.Response;
using PRISAREN.Common.Operation.Parsing;
using PRISAREN.Common.Configuration;
using PRISAREN.Common.Cahcing;
using PRISAREN.Common.Framework;
using PRISAREN.Common.Operation.Plan;
using Newtonsoft.Json.Linq;

namespace PRISAREN.Common.Operation
{
    public class QueryOperation
    {
        #region properties

        public Db DataBase { get; set; }
        public bool AutoParameterQuery { get; set; }
        /// <summary>
        /// Separates the segments of a property path such as "a.b"; a segment that is a foreign key
        /// switches the path to the referenced collection.
        /// </summary>
        public static char PropertySplit = '.';
        /// <summary>
        /// Marks operator keys: a key starting with it names a logical operator over a nested
        /// object, or a filter operator inside a property's value object.
        /// </summary>
        public const char StarOperatorPrefix = '*';
        /// <summary>
        /// A property key containing it is split on it and only the second piece is used as the
        /// path, so "x$name" filters on "name".
        /// </summary>
        public const char ParamSplitterPrefix = '$';

        #endregion

        #region Operators

        /// <summary>
        /// Created on first use with a double-checked lock, and it gets a back reference to this
        /// operation.
        /// </summary>
        private OperatorFactory _operators;
        public OperatorFactory Operators
        {
            get
            {
                if(_operators == null)
                {
                    lock (this){
                        if (_operators == null)
                        {
                            _operators = new OperatorFactory() { Operation = this };

                        }
                    }
                }
                return _operators;
            }
        }
        #endregion
        #region Filters
        /// <summary>
        /// Parsed search trees, keyed first by collection definition id and then, inside each
        /// QueryFilterCollection, by parameterized condition.
        /// </summary>
        private IdentityCollection<int, QueryFilterCollection> _filters;
        public IdentityCollection<int, QueryFilterCollection> Filters
        {
            get
            {
                if (_filters == null)
                {
                    lock (this)
                    {
                        if (_filters == null)
                        {
                            _filters = new IdentityCollection<int, QueryFilterCollection>();
                        }
                    }
                }
                return _filters;
            }
        }
        #endregion

        #region Plans
        /// <summary>
        /// Plan cache from collection name, then parameterized query, to the candidate plans for
        /// that query; the outer and inner maps are read and written under _planLockObject.
        /// </summary>
        private IdentityCollection<string, IdentityCollection<string, OperationPlanCollection>> _plans;
        public IdentityCollection<string, IdentityCollection<string, OperationPlanCollection>> Plans
        {
            get
            {
                if (_plans == null)
                {
                    lock (this)
                    {
                        if (_plans == null)
                        {
                            _plans = new IdentityCollection<string, IdentityCollection<string, OperationPlanCollection>>();
                        }
                    }
                }
                return _plans;
            }
        }
        private readonly object _planLockObject = new object();
        #endregion Plans

        #region Methods
        /// <summary>
        /// Loads a typed SearchRequest from the base request and plans it.
        /// </summary>
        public SearchRequest GetOperationPlan(SearchRequestBase requestBase)
        {
            SearchRequest request = new SearchRequest();
            request.Load(requestBase);
            return GetOperationPlan(request);
        }
        /// <summary>
        /// Returns null for a null request or for a collection missing from the configuration.
        /// Otherwise it returns the request with Definition set, and with a PlanContext only when
        /// its condition parsed into a search element.
        /// </summary>
        public SearchRequest GetOperationPlan(SearchRequest request)
        {
            if(request == null)
            {
                return null;
            }
            request.Definition = this.DataBase.Configuration.GetCollection(request.CollectionName);
            if (request.Definition == null)
            {
                return null;
            }
            IdentityCollection<string, OperationPlanCollection> operationPlansByQuery ;
            // The per-collection map is created under the plan lock, so concurrent requests for a
            // new collection share one map.
            lock (this._planLockObject)
            {
                if (!this.Plans.TryGetValue(request.CollectionName, out operationPlansByQuery))
                {
                    operationPlansByQuery = new IdentityCollection<string, OperationPlanCollection>();
                    this.Plans[request.CollectionName] = operationPlansByQuery;
                }
            }
            var query = GetSearchElement(request);
            if(query != null)
            {
                var plans = GetPosibleOperationPlans(operationPlansByQuery, query);
                // Plans are cached by query shape, so the optimum is chosen anew for each request
                // from its own parameter values.
                request.PlanContext = plans.GetOptimumPlan(request.Parameters);
            }
            return request;
        }

        /// <summary>
        /// Builds every candidate plan for a search element. For each element id whose available
        /// items pass ValidateIndexSearch, it adds one plan per way of picking matchCount items
        /// with a fixed step, each plan under a new FilterPlanItem root. Items with parent elements
        /// get the parents' plans attached as related plans. With useCache false the cache is
        /// neither read nor written, which is how the recursive calls for parent elements build
        /// plans tied to their parent plan.
        /// </summary>
        private OperationPlanCollection GetPosibleOperationPlans(
            IdentityCollection<string, OperationPlanCollection> operationPlansByQuery, 
            SearchElement query, OperationPlan parentOperationPlan= null, bool useCache=true)
        {
            OperationPlanCollection operationPlans = null;

            if(useCache)
            {
                lock (this._planLockObject)
                {
                    if (operationPlansByQuery.TryGetValue(query.ParemeterizedQuery, out operationPlans))
                    {
                        return operationPlans;
                    }
                }
            }
            operationPlans = new OperationPlanCollection();
            operationPlans.Element = query;
            if(query.PlanItems != null)
            {
                // The full table scan becomes a candidate only when the plan items mark it
                // Available.
                if (query.PlanItems.FullTableScan != null && query.PlanItems.FullTableScan.Available)
                {
                    operationPlans.Add(new OperationPlan() { Query = query,
                            RootPlanItem = query.PlanItems.FullTableScan,
                            ParentPlan = parentOperationPlan
                        });
                }
                if (query.PlanItems.Elements != null && query.PlanItems.Elements.Count > 0)
                {
                    foreach (var elementId in query.PlanItems.Elements)
                    {
                        var items = query.PlanItems.GetAvailableItems(elementId);
                        if (items.Count > 0)
                        {
                            // All available items of an element id are treated through the element
                            // of the first one, whose operator decides whether several items may
                            // be combined.
                            var element = items.FirstOrDefault().Element;
                            if(element.ValidateIndexSearch() == false)
                            {
                                continue;
                            }

                            int matchCount = 1;
                            // Operators that search all filters at once get only the single plan
                            // that uses every item. With 3 items, matchCount starts at 3, and only
                            // j = 1 with i = 0 satisfies the bounds, which picks items 0, 1 and 2.
                            if(element.Operator.IndexSearchForAllFilters)
                            {
                                // all join data may found only single index search ?
                                matchCount = items.Count;
                            }
                            while (matchCount <= items.Count)
                            {
                                // j is the step between picked items: only 1 for single picks, and
                                // from 1 up to count - 1 for groups. With 3 items this yields the
                                // singles 0, 1 and 2; the pairs 0-1 and 1-2 at step 1 and 0-2 at
                                // step 2; and the triple 0-1-2, seven plans in all.
                                for (int j = 1; (matchCount == 1 && j == 1) || (matchCount > 1 && j <= items.Count - 1); j++)
                                {
                                    // The bound keeps the last picked index, i + (matchCount - 1)
                                    // * j, inside the list.
                                    for (int i = 0; i + (matchCount - 1) * j < items.Count; i++)
                                    {
                                        PlanItemBase tmpPlanItem = new FilterPlanItem() { Element = query };
                                        var plan = new OperationPlan() { Query = query,
                                            RootPlanItem = tmpPlanItem, 
                                            ParentPlan = parentOperationPlan
                                        };
                                        // Groups of two or more are placed under the operator's
                                        // match algorithm item, which then becomes the parent the
                                        // picked items are added to.
                                        if (matchCount > 1)
                                        {
                                            var planItemClone = element.Operator.GetMatchAlgorithm();
                                            planItemClone.Element = element;
                                            tmpPlanItem.AddResource(planItemClone);
                                            tmpPlanItem = planItemClone;
                                        }
                                        int k = i;
                                        int l = 0;
                                        while (k < items.Count && l < matchCount)
                                        {
                                            var item = items[k];
                                            // Each parent element of an item gets its own fresh
                                            // plan set, built without the cache and with this plan
                                            // as parent, attached to this plan for that item.
                                            if (item.ParentElements.Count > 0)
                                            {
                                                foreach (var parent in item.ParentElements)
                                                {
                                                    plan.AddRelatedPlans(item, GetPosibleOperationPlans(operationPlansByQuery, parent, plan,false));
                                                }
                                            }
                                            tmpPlanItem.AddResource(item);
                                            l++;
                                            k = k + j;
                                        }
                                        if (l == matchCount)
                                        {
                                            operationPlans.Add(plan);
                                        }
                                    }
                                }
                                matchCount++;
                            }
                        }
                    }
                }
            }
            // Another caller may have cached plans for the same query since the lookup. In that
            // case Add fails and the cached set is returned instead, so every caller ends up with
            // the same collection.
            if (useCache)
            {
                lock (this._planLockObject)
                {
                    if (operationPlansByQuery.Add(query.ParemeterizedQuery, operationPlans) == false)
                    {
                        operationPlansByQuery.TryGetValue(query.ParemeterizedQuery, out operationPlans);
                    }
                }
            }
            return operationPlans;
        }

        /// <summary>
        /// Returns null for an invalid request. A cached tree is reused at once when the request
        /// already carries a parameterized condition. Otherwise the JSON is parsed, which also
        /// registers this request's values as parameters, and the new tree is kept only when no
        /// tree is cached yet for the condition computed after parsing.
        /// </summary>
        private SearchElement GetSearchElement(SearchRequest request)
        {
            if (request.IsValid)
            {
                QueryFilterCollection filters;
                if (!this.Filters.TryGetValue(request.Definition.Id, out filters))
                {
                    filters = new QueryFilterCollection() { CollectionDefinition = request.Definition };
                    this.Filters[request.Definition.Id] = filters;
                }
                SearchElement fe = null;
                if (!String.IsNullOrEmpty(request.ParameterizedCondition))
                {
                    filters.Items.TryGetValue(request.ParameterizedCondition, out fe);
                }
                if (fe == null)
                {
                    // Parsing rewrites the literals in request.JsonObject to parameter names
                    // before SetParameterizedCondition is called.
                    fe = AddSearchElement(request, request.JsonObject);
                    request.SetParameterizedCondition();
                    SearchElement se;
                    if(!String.IsNullOrEmpty(request.ParameterizedCondition) && filters.Items.TryGetValue(request.ParameterizedCondition,out se))
                    {
                        fe = se;
                    }
                    else
                    {
                        // A new tree gets its parameterized query set and its algorithms loaded
                        // and checked once, before it enters the cache; with an empty condition it
                        // is used but not cached.
                        fe.ParemeterizedQuery = request.ParameterizedCondition;
                        fe.LoadAlgorithms();
                        fe.ValidateAlgorithms();
                        if (fe != null && !String.IsNullOrEmpty(request.ParameterizedCondition))
                        {
                            filters.Items.Add(request.ParameterizedCondition, fe);
                        }
                    }
                }
                return fe;
            }
            return null;
        }
        /// <summary>
        /// Parses the children of an element from its JSON value, with one AddElement call per
        /// property of an object.
        /// </summary>
        private void LoadChild(SearchRequest request, SearchElement searchElement)
        {
            if (searchElement.Value != null)
            {
                if (searchElement.Value is JObject)
                {
                    foreach (var property in searchElement.Value as JObject)
                    {
                        AddElement(request, searchElement.Value as JObject, property, searchElement);
                    }
                }
                else if (searchElement.Value is JArray)
                {
                    if (searchElement.Value is System.Collections.Generic.IList<JObject>)
                    {
                        foreach (var _value in (searchElement.Value as JArray))
                        {
                            if (_value is JObject)
                            {
                                foreach (var property in _value as JObject)
                                {
                                    AddElement(request, _value as JObject, property, searchElement);
                                }
                            }
                        }
                    }
                }

            }
        }
        /// <summary>
        /// Keys that are empty or start with '*' become nested logical elements and must hold an
        /// object, otherwise parsing throws. All other keys are property paths that end in filter
        /// elements.
        /// </summary>
        private void AddElement(SearchRequest request, JObject jsonobject, KeyValuePair<string, JToken> property, SearchElement parent)
        {
            if (property.Key.Length == 0 || property.Key[0] == StarOperatorPrefix)
            {
                if (!(property.Value is JObject))
                {
                    throw new Exception("Parsing Error");
                }
                parent.AddChild(AddSearchElement(request, (JObject)property.Value, parent, property.Key));
            }
            else
            {
                string key = property.Key;
                var indexStarter = property.Key.Split(new char[] { ParamSplitterPrefix });
                if(indexStarter.Length >1)
                {
                    key = indexStarter[1];
                }
                string[] path = key.Split(new char[] { PropertySplit });
                var definition = parent.Collection;
                StringBuilder propertyName = new StringBuilder();
                // Walks the path, collecting segments into propertyName. A non-last prefix that is
                // a foreign key of the current collection switches to the referenced collection,
                // adds or reuses a join as the new parent and restarts the name. For
                // "customer.name" with "customer" a foreign key, the filter on "name" ends up
                // under the join for customer's collection.
                for (int i = 0; i < path.Length; i++)
                {
                    if (propertyName.Length > 0)
                    {
                        propertyName.Append(PropertySplit);
                    }
                    propertyName.Append(path[i]);
                    if (i < path.Length - 1)
                    {
                        var fkef = definition.GetForeignKey(propertyName.ToString());
                        if (fkef != null)
                        {
                            definition = this.DataBase.Configuration.GetCollection(fkef.CollectionName);
                            if (definition == null)
                            {
                                throw new Exception("Parsing Error");
                            }
                            parent = AddJoin(definition, fkef.FkName, parent);
                            propertyName.Clear();
                        }
                    }
                    else
                    {
                        // The last segment adds the filters for the value, named by the collected
                        // path relative to the latest joined collection.
                        AddElement(request, property, jsonobject, propertyName.ToString(), parent);
                    }
                }
            }
        }
        /// <summary>
        /// Reuses a join the parent already has for the collection and foreign-key name, so several
        /// paths through the same foreign key share one join element. A new join matches on the
        /// identity column unless fkProperty names another property.
        /// </summary>
        private JoinElement AddJoin(CollectionDefinition definition, string propertyName, SearchElement parent, string fkProperty = null)
        {
            var joinTable = parent.GetJoinElement(definition, propertyName);
            if (joinTable == null)
            {
                joinTable = new JoinElement()
                {
                    DataCollection = this.DataBase.Cache.GetCollection(definition),
                    FkPropertyName = propertyName,
                    PropertyName = fkProperty ?? DbConfiguration.IdentityColumn,
                    Operator = this.Operators.DefaultLogicalOperator,
                    Parent = parent
                };
                parent.AddChild(joinTable);
            }
            return joinTable;
        }
        /// <summary>
        /// Adds filter elements for one property. An object value holds operator-keyed conditions,
        /// each becoming one filter with that operator. A plain value, or an array whose first item
        /// is a value, becomes one filter with the default operator. Any other shape adds nothing
        /// and raises no error.
        /// </summary>
        private void AddElement(SearchRequest request, KeyValuePair<string, JToken> property, 
            JObject jsonobject, string propertyName, SearchElement parent)
        {
            if (property.Value is JObject)
            {
                foreach (var valueProperty in (JObject)property.Value)
                {
                    if (valueProperty.Key[0] != StarOperatorPrefix)
                    {
                        throw new Exception("Parse Error");
                    }
                    // A condition value must be a value, or a non-empty array that starts with a
                    // value.
                    if (!(valueProperty.Value is JValue || (valueProperty.Value is JArray 
                        && (valueProperty.Value as JArray).First != null && (valueProperty.Value as JArray).First is JValue)))
                    {
                        throw new Exception("Parse Error");
                    }
                    string name;
                    // A string starting with "@" is taken as an existing parameter name. Any other
                    // value is added to the request parameters and replaced in the JSON by the
                    // returned name.
                    if ((valueProperty.Value is JValue)&& ((JValue)valueProperty.Value).Value != null && ((JValue)valueProperty.Value).Value.ToString().StartsWith("@"))
                    {
                        name = ((JValue)valueProperty.Value).Value.ToString();
                    }
                    else
                    {
                        name = request.Parameters.AddParameter(valueProperty.Value);
                        ((JObject)property.Value)[valueProperty.Key] = new JValue(name);
                    }
                    if (String.IsNullOrEmpty(name))
                    {
                        throw new Exception("Parse Error");
                    }
                    parent.AddChild(new FilterElement()
                    {
                        OperatorCode = valueProperty.Key,
                        PropertyName = propertyName,
                        ParameterName = name,
                        Operator = this.Operators.GetFilterOperator(valueProperty.Key),
                        Parent = parent
                    });
                }
            }
            else if(property.Value is JValue
                ||(property.Value is JArray && (property.Value as JArray).First != null 
                    && (property.Value as JArray).First is JValue))
            {
                string name;
                if((property.Value is JValue)&& ((JValue)property.Value).Value != null && ((JValue)property.Value).Value.ToString().StartsWith("@"))
                {
                    name = ((JValue)property.Value).Value.ToString();
                }
                else
                {
                    // The rewrite is keyed by the original property key, including any '$' part.
                    name = request.Parameters.AddParameter(property.Value);
                    jsonobject[property.Key] = new JValue(name);

                }
                if(String.IsNullOrEmpty(name))
                {
                    throw new Exception("Parse Error");
                }

                parent.AddChild(new FilterElement()
                {
                    PropertyName = propertyName,
                    ParameterName = name,
                    Operator = this.Operators.DefaultFilterOperator,
                    Parent = parent
                });
            }
        }
        /// <summary>
        /// Creates a logical element over the request's root collection, with the operator looked
        /// up from operatorCode, then parses its JSON children. Nested '*' keys recurse through
        /// LoadChild and AddElement back into this method.
        /// </summary>
        private SearchElement AddSearchElement(SearchRequest request, JObject value, SearchElement parent = null, string operatorCode= null)
        {
            var result = new SearchElement()
            {
                DataCollection = this.DataBase.Cache.GetCollection(request.Definition),
                Value = value,
                OperatorCode = operatorCode,
                Operator = this.Operators.GetLogicalOperator(operatorCode),
                Parent = parent,
            };

            LoadChild(request, result);
            return result;
        }
        #endregion
    }
}
