using System.Collections.Generic;

namespace ERP.Service.Raports
{
    /// <summary>
    /// The values of one parameter, one per time bucket, for the main and the comparison period.
    /// While AggregationEnabled is set, every added value is also summed into the aggregation.
    /// </summary>
    public class ReportResultSet
    {
        public ReportParameter Parameter { get; set; }

        public bool AggregationEnabled { get; set; } = true;

        public List<decimal> Result { get; private set; } = new List<decimal>();

        public List<decimal> ComparePeriodResult { get; private set; } = new List<decimal>();

        public decimal AggregationResult { get; set; }

        /// <summary>
        /// The value of the last bucket: for a stock level, the level at the end of the range.
        /// </summary>
        public decimal LastResult => Result.Count > 0 ? Result[Result.Count - 1] : 0;

        public decimal AggregationComparePeriodResult { get; set; }

        /// <summary>
        /// Setting it makes that many empty buckets.
        /// </summary>
        public int ResultCount
        {
            get { return Result.Count; }
            set { Result = new List<decimal>(new decimal[value]); }
        }

        public int ComparePeriodResultCount
        {
            get { return ComparePeriodResult.Count; }
            set { ComparePeriodResult = new List<decimal>(new decimal[value]); }
        }

        public void AddResult(int index, decimal value)
        {
            lock (this)
            {
                Result[index] += value;
                if (AggregationEnabled)
                {
                    AggregationResult += value;
                }
            }
        }

        /// <summary>
        /// Adds a value to the bucket of the main period and one to the same bucket of the
        /// comparison period; a zero comparison value adds nothing there.
        /// </summary>
        public void AddResult(int index, decimal value, decimal compareValue)
        {
            AddResult(index, value);
            if (compareValue != 0)
            {
                AddCompareResult(index, compareValue);
            }
        }

        public void AddCompareResult(int index, decimal value)
        {
            lock (this)
            {
                ComparePeriodResult[index] += value;
                if (AggregationEnabled)
                {
                    AggregationComparePeriodResult += value;
                }
            }
        }

        public void Clear()
        {
            lock (this)
            {
                Result = new List<decimal>(new decimal[Result.Count]);
                ComparePeriodResult = new List<decimal>(new decimal[ComparePeriodResult.Count]);
                AggregationResult = 0;
                AggregationComparePeriodResult = 0;
            }
        }
    }
}
