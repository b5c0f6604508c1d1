using PRISAREN.Common.Framework;
using Newtonsoft.Json;
using System;

namespace PRISAREN.Common.Cahcing
{
    /// <summary>
    /// Class StatisticEntiry.
    /// </summary>
    public class StatisticEntiry
    {
        /// <summary>
        /// Gets or sets the start key.
        /// </summary>
        /// <value>The start key.</value>
        public byte[] StartKey { get; set; }
        /// <summary>
        /// Gets or sets the end key.
        /// </summary>
        /// <value>The end key.</value>
        public byte[] EndKey { get; set; }
        /// <summary>
        /// Gets or sets the key count.
        /// </summary>
        /// <value>The key count.</value>
        public int KeyCount { get; set; }
        /// <summary>
        /// Gets or sets the total row count.
        /// </summary>
        /// <value>The total row count.</value>
        public int TotalRowCount { get; set; }
        /// <summary>
        /// Gets or sets the minimum row count.
        /// </summary>
        /// <value>The minimum row count.</value>
        public int MinRowCount { get; set; }
        /// <summary>
        /// Gets or sets the maximum row count.
        /// </summary>
        /// <value>The maximum row count.</value>
        public int MaxRowCount { get; set; }
        /// <summary>
        /// Gets or sets the leaf node compare count.
        /// </summary>
        /// <value>The leaf node compare count.</value>
        public int LeafNodeCompareCount { get; set; }
        /// <summary>
        /// Gets or sets the sparse node compare count.
        /// </summary>
        /// <value>The sparse node compare count.</value>
        public int SparseNodeCompareCount { get; set; }
        /// <summary>
        /// Gets the total node size.
        /// </summary>
        /// <value>The total node size.</value>
        [JsonIgnore]
        public double TotalNodeSize { get { return TotalSparseNodeSize + TotalLeafNodeSize; } }
        /// <summary>
        /// Gets or sets the size of the total leaf node.
        /// </summary>
        /// <value>The size of the total leaf node.</value>
        public double TotalLeafNodeSize { get; set; }
        /// <summary>
        /// Gets or sets the size of the total sparse node.
        /// </summary>
        /// <value>The size of the total sparse node.</value>
        public double TotalSparseNodeSize { get; set; }
        /// <summary>
        /// Gets or sets the sparse node count.
        /// </summary>
        /// <value>The sparse node count.</value>
        public int SparseNodeCount { get; set; }
        /// <summary>
        /// Gets or sets the leaf node count.
        /// </summary>
        /// <value>The leaf node count.</value>
        public int LeafNodeCount { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [range search].
        /// </summary>
        /// <value><c>true</c> if [range search]; otherwise, <c>false</c>.</value>
        [JsonIgnore]
        public bool RangeSearch { get; set; }
        /// <summary>
        /// Gets the cpu cost per key.
        /// </summary>
        /// <param name="level">The level.</param>
        /// <returns>System.Double.</returns>
        public double CPUCostPerKey(int level)
        {
            // Both cost terms divide as double. For example,
            // 7 / 2 gives 3.5.
            double senodecost = 0;
            if (SparseNodeCount > 0)
                senodecost = (double)SparseNodeCompareCount / SparseNodeCount * (level - 1);
            double cost = 0;
            if (LeafNodeCount > 0)
                cost = (double)LeafNodeCompareCount / LeafNodeCount;
            return senodecost + cost;
        }
        /// <summary>
        /// Gets the total node count.
        /// </summary>
        /// <value>The total node count.</value>
        [JsonIgnore]
        public int TotalNodeCount { get { return SparseNodeCount + LeafNodeCount; } }
        /// <summary>
        /// Gets the average size of the node.
        /// </summary>
        /// <value>The average size of the node.</value>
        [JsonIgnore]
        public double AvgNodeSize { get { return TotalNodeSize / TotalNodeCount; } }
        /// <summary>
        /// Gets the mid row count per key.
        /// </summary>
        /// <value>The mid row count per key.</value>
        [JsonIgnore]
        public double MidRowCountPerKey { get { return Convert.ToDouble(TotalRowCount) / Convert.ToDouble(KeyCount); } }
        /// <summary>
        /// Gets the estimated row count per key.
        /// </summary>
        /// <value>The estimated row count per key.</value>
        [JsonIgnore]
        public double EstimatedRowCountPerKey { get { return MidRowCountPerKey + VarRowCountPerKey; } }
        /// <summary>
        /// The variant row count per key
        /// </summary>
        private double? _varRowCountPerKey = null;
        /// <summary>
        /// Gets or sets the variant row count per key.
        /// </summary>
        /// <value>The variant row count per key.</value>
        [JsonIgnore]
        public double VarRowCountPerKey
        {
            get
            {
                if (_varRowCountPerKey.HasValue)
                    return _varRowCountPerKey.Value;
                // Without a set value, this is the distance of the mean from both min and max,
                // divided by the key count. For example, mean 3, min 1, max 5 and 2 keys give
                // sqrt(4 + 4) / 2 ≈ 1.41.
                return Math.Sqrt(Math.Pow(MidRowCountPerKey - MinRowCount, 2) + Math.Pow(MidRowCountPerKey - MaxRowCount, 2)) / KeyCount;
            }
            set
            {
                _varRowCountPerKey = value;
            }
        }
        /// <summary>
        /// Validates this instance.
        /// </summary>
        /// <returns><c>true</c> if the entry is consistent, <c>false</c> otherwise.</returns>
        public bool Validate()
        {
            if (MidRowCountPerKey > MaxRowCount)
                return false;
            if (MinRowCount > MidRowCountPerKey)
                return false;
            if (SparseNodeCount > SparseNodeCompareCount)
                return false;
            if (LeafNodeCount > LeafNodeCompareCount)
                return false;
            if (TotalNodeCount > TotalNodeSize)
                return false;
            if (Extensions.Compare(StartKey, EndKey, true) < 0)
                return false;
            return true;
        }
        /// <summary>
        /// Matches the specified key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="startWith">if set to <c>true</c> [start with].</param>
        /// <returns><c>true</c> if the key lies within the key range, <c>false</c> otherwise.</returns>
        public bool Match(byte[] key, bool startWith = false)
        {
            // A null key never matches. A null StartKey or EndKey leaves that side unbounded.
            if (key != null)
            {
                bool? startMatch = StartKeyMatch(key, startWith);
                bool? endMatch = EndKeyMatch(key, startWith);
                return (!startMatch.HasValue || startMatch.Value) && (!endMatch.HasValue || endMatch.Value);
            }
            return false;
        }
        public bool? StartKeyMatch(byte[] key, bool startWith = false)
        {
            bool? match = null;
            if (StartKey != null)
            {
                // Byte-wise comparison over the common prefix; the first differing byte decides.
                for (int i = 0; i < StartKey.Length && i < key.Length; i++)
                {
                    if (StartKey[i] < key[i])
                    {
                        match = true;
                        break;
                    }
                    if (StartKey[i] > key[i])
                    {
                        match = false;
                        break;
                    }
                }
                if (!match.HasValue)
                {
                    if (startWith)
                    {
                        match = true;
                    }
                    else
                    {
                        // On an equal prefix the key must be at least as long as StartKey. For
                        // example, StartKey {1,2} does not admit key {1}.
                        match = StartKey.Length <= key.Length;
                    }
                }
            }
            return match;
        }
        public bool? EndKeyMatch(byte[] key, bool startWith = false)
        {
            bool? match = null;
            if (EndKey != null && key != null)
            {
                for (int i = 0; i < EndKey.Length && i < key.Length; i++)
                {
                    if (EndKey[i] > key[i])
                    {
                        match = true;
                        break;
                    }
                    if (EndKey[i] < key[i])
                    {
                        match = false;
                        break;
                    }
                }
                if (!match.HasValue)
                {
                    if (startWith)
                    {
                        match = true;
                    }
                    else
                    {
                        // On an equal prefix the key must be no longer than EndKey. With
                        // startWith, any prefix match passes.
                        match = EndKey.Length >= key.Length;
                    }
                }
            }
            return match;
        }
        /// <summary>
        /// Determines whether this instance can combine the specified statistic.
        /// </summary>
        /// <param name="statistic">The statistic.</param>
        /// <returns><c>true</c> if this instance can combine the specified statistic; otherwise, <c>false</c>.</returns>
        public bool CanCombine(StatisticEntiry statistic)
        {
            //一条记录
            if (KeyCount == 1 && statistic.KeyCount == 1 && Extensions.Compare(EndKey, statistic.EndKey, true) == 0 && Extensions.Compare(StartKey, statistic.StartKey, true) == 0)
            {
                return true;
            }
            // Otherwise they merge only when the estimated rows per key are exactly equal.
            if (Math.Abs(EstimatedRowCountPerKey - statistic.EstimatedRowCountPerKey) <= 0)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Combines the specified statistic.
        /// </summary>
        /// <param name="statistic">The statistic.</param>
        public void Combine(StatisticEntiry statistic)
        {
            if (statistic != null)
            {
                TotalRowCount += statistic.TotalRowCount;
                LeafNodeCompareCount += statistic.LeafNodeCompareCount;
                SparseNodeCompareCount += statistic.SparseNodeCompareCount;
                TotalLeafNodeSize += statistic.TotalLeafNodeSize;
                TotalSparseNodeSize += statistic.TotalSparseNodeSize;
                LeafNodeCount += statistic.LeafNodeCount;
                SparseNodeCount += statistic.SparseNodeCount;
                // Different key ranges add their keys. An identical range means the same keys
                // again, so only the row bounds are summed.
                if (Extensions.Compare(EndKey, statistic.EndKey, true) != 0 || Extensions.Compare(StartKey, statistic.StartKey, true) != 0)
                {
                    KeyCount += statistic.KeyCount;
                    if (MinRowCount > statistic.MinRowCount)
                    {
                        MinRowCount = statistic.MinRowCount;
                    }
                    if (MaxRowCount < statistic.MaxRowCount)
                    {
                        MaxRowCount = statistic.MaxRowCount;
                    }
                    if (Extensions.Compare(StartKey, statistic.StartKey, true) == -1)
                    {
                        StartKey = statistic.StartKey;
                    }
                    if (Extensions.Compare(EndKey, statistic.EndKey, true) == 1)
                    {
                        EndKey = statistic.EndKey;
                    }
                }
                else
                {
                    // For example, ranges {A..A} with min/max 2/3 and 1/4 merge to 3/7 with
                    // KeyCount unchanged.
                    MinRowCount += statistic.MinRowCount;
                    MaxRowCount += statistic.MaxRowCount;
                }
            }
        }
        /// <summary>
        /// Adds the range.
        /// </summary>
        /// <param name="statistic">The statistic.</param>
        /// <param name="first">if set to <c>true</c> [first].</param>
        public void AddRange(StatisticEntiry statistic, bool first = false)
        {
            if (statistic != null)
            {
                KeyCount += statistic.KeyCount;
                TotalRowCount += statistic.TotalRowCount;
                LeafNodeCompareCount += statistic.LeafNodeCompareCount;
                TotalLeafNodeSize += statistic.TotalLeafNodeSize;
                LeafNodeCount += statistic.LeafNodeCount;
                // Only the first entry adds sparse-node costs, so the shared path above the leaves
                // is counted once per range.
                if (first)
                {
                    SparseNodeCount += statistic.SparseNodeCount;
                    SparseNodeCompareCount += statistic.SparseNodeCompareCount;
                    TotalSparseNodeSize += statistic.TotalSparseNodeSize;
                }
            }
        }
    }
}
