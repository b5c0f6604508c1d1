/*
 * Scans every stored item of the element's collection against the element's filter. Items the
 * current transaction deleted are left out, and items it inserted are added. The cost is the
 * filtered row estimate times the per-item filter cost, plus the storage size as IO cost.
 */
using PRISAREN.Common.Cahcing;
using PRISAREN.Common.Operation.Logical;
using PRISAREN.Common.Operation.Parsing;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace PRISAREN.Common.Operation.Plan
{
    public class FullTableScan : PlanItemBase
    {
        public override bool IsElementResult => true;

        protected override void Execute(PlanItemContext result)
        {
            // A null result means nothing was removed in this transaction.
            var deletedItems=Element.DataCollection.GetRemovedItems(result.Context.TransactionId);
            foreach (var item in Element.DataCollection.AllItems())
            {
                if (deletedItems==null || !deletedItems.Contains(item.Id))
                {
                    AddItem(result, item);
                }
            }
            // Rows inserted in this transaction are not in AllItems, so they are added after the
            // committed ones.
            var insertedItems= Element.DataCollection.GetInsertedItems(result.Context.TransactionId);
            if (insertedItems !=null)
            {
                foreach (var item in insertedItems)
                {
                    AddItem(result, item);
                }
            }
        }

        /// <summary>
        /// With 1000 items, 20% selectivity and a per-item cost of 3, RowCount is 200 and CPUCost
        /// is 600, and the storage size is added as IO cost. A zero per-item cost is raised to 1 so
        /// the CPU cost does not drop to zero. Marking the element as cost-calculated removes it
        /// from later selectivity estimates by And and Or operators.
        /// </summary>
        protected override void CalculateCost(PlanItemEstimation context)
        {
            int cpuCostPerItem = Element.FilterCostPerItem(context.Context);
            if (cpuCostPerItem == 0)
            {
                cpuCostPerItem = 1;
            }
            context.RowCount = (Element.DataCollection.Count * Element.GetSelectivityPercentage(context.Context)) / 100;
            context.CPUCost = context.RowCount * cpuCostPerItem;
            context.IOCost = Element.DataCollection.StorageCollection.GetDataSize();

            context.Cost = context.CPUCost + context.IOCost;
            context.Context.AddCostCalculatedElements(Element.ElementId);
        }
    }
}
