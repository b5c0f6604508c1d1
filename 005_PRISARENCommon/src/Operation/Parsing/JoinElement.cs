/*
 * Search node that matches an item through related rows. The item's foreign-key property holds
 * identifiers of rows in this node's DataCollection, and the item passes when any of those rows
 * satisfies this node's conditions. Unlike its base, it keeps its own plan items and identifier
 * instead of merging into its parent, and it always offers a full table scan.
 */
using PRISAREN.Common.Framework;
using PRISAREN.Common.Operation.Filters;
using PRISAREN.Common.Operation.Plan;
using Newtonsoft.Json.Linq;
using System;

namespace PRISAREN.Common.Operation.Parsing
{
    public class JoinElement : SearchElement
    {
        public string FkPropertyName { get; set; }
        public string PropertyName { get; set; }

        protected override bool AddPlanItemParent
        {
            get
            {
                return false;
            }
        }

        public override bool SameOperatorWithParent { get { return false; } }

        protected override void LoadClusteredIndexItem()
        {
            base.LoadClusteredIndexItem();
        }

        protected override void LoadFullTableItem()
        {
            var item = new FullTableScan { Element = this };
            AddPlanItem(item);
        }

        public override bool FilterItem(JsonObject item, PlanContext context)
        {
            // When this join is the plan's root query, the items under test are rows of its own
            // collection, so they are filtered directly.
            if (context.Plan.Query.ElementId == ElementId)
            {
                return base.FilterItem(item, context);
            }
            else
            {
                var values = GetPropertyValue(item, FkPropertyName);
                if (values != null)
                {
                    foreach (var value in values)
                    {
                        // Each key is converted to an int identifier. The result for each related
                        // row is cached in the context under this element's id, so a row shared by
                        // many items is evaluated only once.
                        var relatedItem = DataCollection.GetItem((System.Convert.ToInt32(value.Value)), context.TransactionId);
                        if (relatedItem != null)
                        {
                            var result = context.GetFilterResult(ElementId, relatedItem.Id);
                            if (result == null)
                            {
                                result = base.FilterItem(relatedItem.GetJObject(context.TransactionId), context);
                                context.AddFilterResult(ElementId, relatedItem.Id, result.Value);
                            }
                            if (result.HasValue && result.Value)
                            {
                                return true;
                            }
                        }

                    }
                }
                return false;
            }
        }

    }
}
