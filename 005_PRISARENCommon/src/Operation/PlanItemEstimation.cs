/*
 * Accumulates the estimated cost of one plan item and its children so that plans can be compared.
 * AddEstimation prices lookups of a given number of keys from index statistics. AddRangeEstimation
 * prices a scan over all rows of a statistic entry. AddChild folds a child's costs into this one
 * and keeps the child for the printed tree. Cost is the running sum of the CPU and IO parts, and
 * double.MaxValue marks an estimation made without statistics.
 */
using System.Collections.Generic;
using System.Text;
using PRISAREN.Common.Operation.Plan;
using PRISAREN.Common.Cahcing;

namespace PRISAREN.Common.Operation
{
    public class PlanItemEstimation
    {
        #region "Variables"

        List<PlanItemEstimation> _childContexts;
        #endregion

        #region "Properties"
        public double Cost { get; set; }
        public double RowCount { get; set; }
        public double CPUCost { get; set; }
        public double IOCost { get; set; }
        public double MemoryCost { get; set; }
        public bool LogicalConfict { get; set; }

        public QueryParameterCollection Parameters
        {
            get
            {
                return Context?.Parameters;
            }
        }

        public PlanItemBase PlanItem { get; set; }
        public PlanContext Context { get; set; }
        public IndexSearchRequest IndexRequest { get; set; }

        public List<PlanItemEstimation> ChildItems
        {
            get
            {
                if(_childContexts == null)
                {
                    _childContexts = new List<PlanItemEstimation>();
                }

                return _childContexts;
            }
        }
        #endregion

        #region "Methods"

        public void AddChild(PlanItemEstimation item)
        {
            // A child's costs are summed but its RowCount is not; within this class MemoryCost
            // grows only through children.
            Cost += item.Cost;
            CPUCost += item.CPUCost;
            IOCost += item.IOCost;
            MemoryCost += item.MemoryCost;

            ChildItems.Add(item);
        }

        public void AddEstimation(StatisticEntiry statisticEntiry, int maxIndexLevel, double keyCount = 1)
        {
            if(statisticEntiry != null)
            {
                // Example: with CPUCostPerKey 2, AvgNodeSize 100, maxIndexLevel 3 and keyCount 4,
                // CPU is 2*4=8 and IO is 100*2*4=800. Cost therefore grows by 808, and RowCount
                // grows by four times the per-key row estimate.
                double cpuCost = (statisticEntiry.CPUCostPerKey(maxIndexLevel) * keyCount);
                double ioCost = (statisticEntiry.AvgNodeSize * (maxIndexLevel - 1) * keyCount);

                RowCount += statisticEntiry.EstimatedRowCountPerKey * keyCount;
                CPUCost += cpuCost;
                IOCost += ioCost;
                Cost += ioCost + cpuCost;
            }
            else
            {
                // Missing statistics overwrite Cost instead of adding to it, so this estimation
                // compares as the most expensive.
                Cost = double.MaxValue;
            }
        }

        public void AddRangeEstimation(StatisticEntiry statisticEntiry, int maxIndexLevel)
        {
            if(statisticEntiry != null)
            {
                // An entry with zero rows adds nothing and leaves all costs unchanged.
                if (statisticEntiry.TotalRowCount > 0)
                {
                    // The sparse-node part uses the average compares per sparse node, or 1 when
                    // there are none, times levels minus one. The leaf part adds the average leaf
                    // compares to CPU but the whole leaf size to IO. Example: 10 sparse compares
                    // over 5 sparse nodes, level 3, and 40 leaf compares over 8 leaves give a CPU
                    // cost of 2*2+5=9.
                    double cpuCost = ((statisticEntiry.SparseNodeCount > 0 ? ((double)statisticEntiry.SparseNodeCompareCount / statisticEntiry.SparseNodeCount) : 1) * (maxIndexLevel - 1)) + ((double)statisticEntiry.LeafNodeCompareCount / statisticEntiry.LeafNodeCount);
                    double ioCost = ((statisticEntiry.SparseNodeCount > 0 ? (statisticEntiry.TotalSparseNodeSize / statisticEntiry.SparseNodeCount) : 1) * (maxIndexLevel - 1)) + statisticEntiry.TotalLeafNodeSize;

                    RowCount += statisticEntiry.TotalRowCount;
                    CPUCost += cpuCost;
                    IOCost += ioCost;
                    Cost += ioCost + cpuCost;
                }
            }
            else
            {
                Cost = double.MaxValue;
            }
        }

        public void GetDefinition(PlanContext context, StringBuilder stringbuilder, int parentCount = 0)
        {
            string str = string.Empty;
            for (int i = 0; i < parentCount; i++)
            {
                str = string.Format("{0}{1}", str, "---> ");
            }

            stringbuilder.AppendLine(string.Format("{0} {1}", str, PlanItem.GetDefinition()));
            stringbuilder.AppendLine(string.Format("{0}     {1}", str, GetDefinition()));

            if (ChildItems != null && ChildItems.Count > 0)
            {
                foreach (var item in ChildItems)
                {
                    item.GetDefinition(context, stringbuilder, parentCount+1);
                }
            }
        }

        public string GetDefinition()
        {
            return string.Format("İşlem Maliyeti:{0}, Beklenen Kayıt sayısı:{1}, İşlemci Maliyeti:{2}, Disk Maliyeti:{3}, Bellek Maliyeti:{4}",
                    Cost, RowCount, CPUCost, IOCost, MemoryCost);
        }

        #endregion
    }
}
