/*
 * Plan step that filters the rows produced by one child plan step using its element's conditions,
 * and estimates what that costs.
 */
using PRISAREN.Common.Operation.Parsing;
using System.Linq;

namespace PRISAREN.Common.Operation.Plan
{
    public class FilterPlanItem : PlanItemBase
    {
        public PlanItemBase ChildPlanItem { get; set; }

        public override bool IsElementResult
        {
            get
            {
                return true;
            }
        }

        public override void Validate()
        {
            // Requires exactly one source plan. With none or with several, the step is marked
            // unavailable.
            if (ResourcePlans.Count != 1)
            {
                Available = false;

            }
            else
            {
                ChildPlanItem = ResourcePlans[0];
            }
        }

        protected override void Execute(PlanItemContext result)
        {
            foreach (var id in result.Context.GetPlanItemResult(ChildPlanItem).Keys)
            {
                AddItem(result, Element.DataCollection.GetItem(id, result.Context.TransactionId));
            }
        }

        /// <summary>
        /// Rows equal the largest child row count scaled by selectivity: children of 1000 and 400
        /// rows at 25% give 250. With a per-item cost of 5, this adds 1250 to CPU and 3750 to Cost.
        /// The element's cost is read before the element is marked as costed, because later reads
        /// return 0.
        /// </summary>
        protected override void CalculateCost(PlanItemEstimation context)
        {
            var elementCost = Element.FilterCostPerItem(context.Context);
            context.RowCount = context.ChildItems.Max(c => c.RowCount);
            context.RowCount = context.RowCount * Element.GetSelectivityPercentage(context.Context) / 100d;
            context.CPUCost += context.RowCount * elementCost;
            context.IOCost += context.RowCount * Element.DataCollection.StorageCollection.GetDataSize() / Element.DataCollection.Count;
            context.Cost += context.RowCount * 10d + context.RowCount * elementCost;
            context.Context.AddCostCalculatedElements(Element.ElementId);
        }
    }
}
