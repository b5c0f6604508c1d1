/*
 * Records the runtime outcome of one plan item: its estimation, the keys or data items it
 * produced, timings and a completion flag. AddItem sends each produced item either into a key
 * list, when the plan item is a join collection, or straight to the context's response.
 * GetDefinition walks child results through the PlanContext and prints an indented tree that sets
 * actual durations and row counts beside the estimates.
 */
using PRISAREN.Common.Cahcing;
using PRISAREN.Common.Operation.Plan;
using System.Collections.Generic;
using System.Text;

namespace PRISAREN.Common.Operation
{
    public class PlanItemContext
    {    
        #region "Properties"
        public PlanItemEstimation Estimation { get; set; }

        public PlanItemBase PlanItem
        {
            get
            {
                // Derived from Estimation, so it is null until Estimation is set; AddItem and
                // GetDefinition both need it.
                return Estimation?.PlanItem;
            }
        }

        public PlanContext Context { get; set; }
        public List<int> Keys { get; set; }
        public List<DataItem> Items { get; set; }

        public long TotalDuration { get; set; }
        public long Duration { get; set; }

        public int ActualRowCount {
            get
            {
                // Keys take priority over Items. A join item that added 4 items holds 4 in both
                // lists and reports 4 from Keys. Without either list the count is 0.
                if(Keys != null)
                {
                    return Keys.Count;
                }
                else if(Items != null)
                {
                    return Items.Count;
                }

                return 0;
            }
        }

        public bool Completed { get; set; }

        #endregion

        #region "Methods"

        public void AddItem(DataItem item)
        {
            if(Items == null)
            {
                Items = new List<DataItem>();
            }

            Items.Add(item);

            // Items always receives the item. Join items also collect its Id in Keys, while other
            // items are forwarded to Context.Response, so Context and its Response must be set.
            if (PlanItem.JoinCollection)
            {
                if(Keys == null)
                {
                    Keys = new List<int>();
                }

                Keys.Add(item.Id);
            }
            else
            {
                Context.Response.AddItem(item);
            }
        }

        public void GetDefinition(PlanContext context, StringBuilder stringbuilder, int parentCount = 0)
        {
            string str = string.Empty;
            // Each nesting level adds one arrow prefix, so parentCount 2 indents by two arrows.
            for(int i=0; i<parentCount; i++)
            {
                str = string.Format("{0}{1}", str, "---> ");
            }

            stringbuilder.AppendLine(string.Format("{0} {1}", str, PlanItem.GetDefinition()));
            stringbuilder.AppendLine(string.Format("{0}     {1}", str, GetDefinition()));
            stringbuilder.AppendLine(string.Format("{0}     {1}", str, Estimation?.GetDefinition()));

            if (PlanItem.ResourcePlans != null && PlanItem.ResourcePlans.Count > 0)
            {
                foreach (var childPlanItem in PlanItem.ResourcePlans)
                {
                    // Child plan items with no recorded result in the context are skipped.
                    PlanItemContext child = context.GetPlanItemResult(childPlanItem);
                    if (child != null)
                    {
                        child.GetDefinition(context, stringbuilder, parentCount + 1);
                    }
                }
            }
        }

        public string GetDefinition()
        {
            return string.Format("Toplam Süre:{0} ms, İşlem Süresi: {1} ms, Kayıt sayısı:{2}", 
                TotalDuration, Duration, ActualRowCount);
        }
        #endregion
    }
}
