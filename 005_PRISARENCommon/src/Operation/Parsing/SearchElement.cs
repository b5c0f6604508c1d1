/*
 * Logical node of the query tree that joins filter children and nested search children under a
 * logical operator over one DataCollection. LoadAlgorithms builds candidate plan items (full scan,
 * clustered lookup by identity, index searches) for this node and its subtree. ValidateAlgorithms
 * then checks them from the bottom up. At run time, FilterItem, cost and selectivity all defer to
 * the logical operator.
 */
using PRISAREN.Common.Cahcing;
using PRISAREN.Common.Configuration;
using PRISAREN.Common.Framework;
using PRISAREN.Common.Operation.Filters;
using PRISAREN.Common.Operation.Logical;
using PRISAREN.Common.Operation.Plan;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRISAREN.Common.Operation.Parsing
{
    public class SearchElement : ElementBase
    {
        private List<ElementBase> _childElements;
        private List<FilterElement> _filters;
        private List<SearchElement> _subElements;

        public JToken Value { get; set; }

        public DataCollection DataCollection { get; set; }

        public override Guid ElementId
        {
            get
            {
                // A child that uses the same logical operator as its parent, such as an AND nested
                // in an AND, takes the parent's identifier. It therefore shares cached costs and
                // filter results with the parent, and this repeats up the chain.
                if (SameOperatorWithParent)
                {
                    return Parent.ElementId;
                }
                else
                {
                    return base.ElementId;
                }
            }
        }

        public CollectionDefinition Collection
        {
            get
            {
                return DataCollection.Definition;
            }
        }

        public List<ElementBase> ChildElements
        {
            get
            {
                if (_childElements == null)
                {
                    _childElements = new List<ElementBase>();
                }
                return _childElements;
            }
        }

        public List<FilterElement> Filters
        {
            get
            {
                if (_filters == null)
                {
                    _filters = new List<FilterElement>();
                }
                return _filters;
            }
        }

        public List<SearchElement> SubElements
        {
            get
            {
                if (_subElements == null)
                {
                    _subElements = new List<SearchElement>();
                }
                return _subElements;
            }
        }

        public bool ValidateIndexSearch()
        {
            return Operator.ValidateIndexSearch(ChildElements);
        }

        /// <summary>
        /// Returns the first join child on the given collection definition and foreign-key
        /// property, or null if there is none.
        /// </summary>
        public JoinElement GetJoinElement(CollectionDefinition definition, string propertyName)
        {

            foreach (var element in SubElements)
            {
                if (element != null && element is JoinElement)
                {
                    var joinElement = (JoinElement)element;
                    if ((joinElement.Collection == definition) && (joinElement.FkPropertyName == propertyName))
                    {
                        return joinElement;
                    }
                }
            }
            return null;
        }

        public new LogicalOperatorBase Operator
        {
            get
            {
                return base.Operator as LogicalOperatorBase;
            }
            set
            {
                base.Operator = value;
            }
        }

        public PlanItemCollection PlanItems { get; private set; }

        public virtual bool SameOperatorWithParent
        {
            get
            {
                return Parent != null && Parent.Operator.Code == Operator.Code;
            }
        }

        protected virtual bool AddPlanItemParent
        {
            get
            {
                // Compares collection definitions by reference, so a child over the same
                // collection hands its plan items to its parent.
                return Parent != null && Parent.Collection == Collection;
            }
        }

        /// <summary>
        /// Items climb through every ancestor where AddPlanItemParent holds and settle in the first
        /// node that keeps its own collection, which is created on first use.
        /// </summary>
        public void AddPlanItem(PlanItemBase item)
        {
            if (AddPlanItemParent)
            {
                Parent.AddPlanItem(item);
            }
            else
            {
                if (PlanItems == null)
                {
                    PlanItems = new PlanItemCollection();
                }
                PlanItems.Add(item);
            }
        }

        /// <summary>
        /// Every child is kept in ChildElements in insertion order, and also in Filters or
        /// SubElements by its type. Index matching reads those typed lists.
        /// </summary>
        public void AddChild(ElementBase element)
        {
            ChildElements.Add(element);
            if (element is FilterElement)
            {
                Filters.Add(element as FilterElement);
            }
            else if (element is SearchElement)
            {
                SubElements.Add(element as SearchElement);
            }
        }

        /// <summary>
        /// Children are validated before this node's own plan items.
        /// </summary>
        public virtual void ValidateAlgorithms()
        {
            foreach (var element in this.SubElements)
            {
                element.ValidateAlgorithms();
            }
            if (PlanItems != null)
            {
                foreach (var planItem in PlanItems)
                {
                    planItem.Validate();
                }
            }
        }

        /// <summary>
        /// For each node the order is full scan, clustered lookup, each named index, and then
        /// recursion into search children.
        /// </summary>
        public virtual void LoadAlgorithms()
        {
            LoadFullTableItem();
            LoadClusteredIndexItem();

            if (Collection.Indexes != null)
            {
                foreach (var index in Collection.Indexes)
                {
                    if (!string.IsNullOrEmpty(index.Name))
                    {
                        var item = new IndexSearchPlanItem { Index = index, Element = this };
                        // An index with several fields is used only when the logical operator
                        // supports multi-key indexes. Every field must have at least one candidate
                        // child that the plan item accepts. If any field fails, such as the second
                        // field of a two-field index, the whole index is dropped.
                        if (index.Fields.Count <= 1 || this.Operator.MultipleKeyIndex)
                        {
                            var load = true;
                            foreach (var field in index.Fields)
                            {
                                var childlElements = GetChildElementByField(field.FieldName);
                                if (childlElements.Count == 0 || !item.AddElement(field.FieldName, childlElements))
                                {
                                    load = false;
                                    break;
                                }
                            }
                            if (load)
                            {
                                AddPlanItem(item);
                            }
                        }
                    }
                }
            }
            foreach (var element in SubElements)
            {
                element.LoadAlgorithms();
            }
        }

        protected virtual void LoadFullTableItem()
        {
            // Only the root, or a node whose collection name differs from its parent's, gets a
            // full scan. A child over a collection with the same name adds none.
            if (Parent == null || (Parent.Collection != null && Parent.Collection.Name != Collection.Name))
            {
                var item = new FullTableScan { Element = this };
                AddPlanItem(item);
            }
        }

        protected virtual void LoadClusteredIndexItem()
        {
            // The opposite test: the root, or a child over a same-named collection, looks for
            // filters or joins on the identity column. It adds a clustered search only if at least
            // one is found.
            if (Parent == null || (Parent.Collection != null && Parent.Collection.Name == Collection.Name))
            {
                var childElements = GetChildElementByField(DbConfiguration.IdentityColumn);
                if (childElements.Count > 0)
                {
                    var item = new ClusteredSearch { Element = this };
                    item.Add(childElements);
                    AddPlanItem(item);
                }
            }
        }

        /// <summary>
        /// Candidates are filters whose whole property path equals the field and whose operator can
        /// run by index, plus join children whose foreign key is that field.
        /// </summary>
        public List<ElementBase> GetChildElementByField(string field)
        {
            var items = new List<ElementBase>();
            foreach (var element in Filters)
            {
                if (element.Property == field && element.Operator.CanBeExecutedByIndex)
                {
                    items.Add(element);
                }
            }
            foreach (var element in SubElements)
            {
                if (element is JoinElement && ((JoinElement)element).FkPropertyName == field)
                {
                    items.Add(element);
                }
            }
            return items;
        }

        public virtual void CalculatePosibleExecutions()
        {
        }

        public override bool FilterItem(JsonObject item, PlanContext context)
        {
            return Operator.Operate(item, this, context);
        }

        /// <summary>
        /// Sums the children's costs, or returns 0 once the context has recorded this id.
        /// Same-operator search children share that id, so they also report 0 at that point.
        /// </summary>
        public override int FilterCostPerItem(PlanContext context)
        {
            var result = 0;
            if (ChildElements != null && !context.IsCostCalculated(ElementId))
            {
                foreach (var element in ChildElements)
                {
                    if (element != null)
                    {
                        result += element.FilterCostPerItem(context);
                    }
                }
                return result;
            }
            return result;
        }

        public override int GetSelectivityPercentage(PlanContext context)
        {
            return Operator.GetSelectivityPercentage(this, context);
        }
    }
}
