using PRISAREN.Common.Framework;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRISAREN.Common.Cahcing
{
    /// <summary>
    /// Per-index statistics: ordered key-range entries plus totals filled in by Validate.
    /// </summary>
    public class StatisticsCollection
    {
        /// <summary>
        /// Gets or sets the name of the index.
        /// </summary>
        /// <value>The name of the index.</value>
        public string IndexName { get; set; }
        /// <summary>
        /// Gets or sets the maximum row count variant.
        /// </summary>
        /// <value>The maximum row count variant.</value>
        public double MaxRowCountVariant { get; set; }
        /// <summary>
        /// Gets or sets the total row count.
        /// </summary>
        /// <value>The total row count.</value>
        public int TotalRowCount { get; set; }
        /// <summary>
        /// Gets or sets the total key count.
        /// </summary>
        /// <value>The total key count.</value>
        public int TotalKeyCount { get; set; }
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
        /// Gets or sets the sparse node compare count.
        /// </summary>
        /// <value>The sparse node compare count.</value>
        public int SparseNodeCompareCount { get; set; }
        /// <summary>
        /// Gets or sets the leaf node compare count.
        /// </summary>
        /// <value>The leaf node compare count.</value>
        public int LeafNodeCompareCount { get; set; }
        /// <summary>
        /// The default entiry
        /// </summary>
        StatisticEntiry defaultEntiry = null;
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="StatisticsCollection"/> is valid.
        /// </summary>
        /// <value><c>true</c> if valid; otherwise, <c>false</c>.</value>
        public bool Valid { get; set; }
        /// <summary>
        /// Gets or sets the items.
        /// </summary>
        /// <value>The items.</value>
        public List<StatisticEntiry> Items { get; set; }
        /// <summary>
        /// Gets the estimation.
        /// </summary>
        /// <returns>StatisticEntiry.</returns>
        public StatisticEntiry GetEstimation()
        {
            // Built once and then reused; later changes to the totals do not reach it.
            if (defaultEntiry != null)
                return defaultEntiry;
            defaultEntiry = new StatisticEntiry()
            {
                VarRowCountPerKey = MaxRowCountVariant,
                SparseNodeCount = SparseNodeCount,
                LeafNodeCount = LeafNodeCount,
                SparseNodeCompareCount = SparseNodeCompareCount,
                LeafNodeCompareCount = LeafNodeCompareCount,
                TotalRowCount = TotalRowCount,
                KeyCount = TotalKeyCount,
                TotalLeafNodeSize = TotalLeafNodeSize,
                TotalSparseNodeSize = TotalSparseNodeSize
            };
            return defaultEntiry;
        }
        /// <summary>
        /// Gets the item.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>StatisticEntiry.</returns>
        public StatisticEntiry GetItem(byte[] key)
        {
            if (Items != null)
            {
                for (int i = 0; i < Items.Count; i++)
                {
                    // Returns the first entry in list order whose range holds the key, and falls
                    // back to the overall estimate.
                    if (Items[i].Match(key))
                    {
                        return Items[i];
                    }
                }
            }
            return GetEstimation();
        }
        /// <summary>
        /// Gets the range estimation.
        /// </summary>
        /// <param name="start">The start.</param>
        /// <param name="end">The end.</param>
        /// <param name="startWith">if set to <c>true</c> [start with].</param>
        /// <returns>StatisticEntiry.</returns>
        public StatisticEntiry GetRangeEstimation(byte[] start, byte[] end, bool startWith)
        {
            if (Items != null)
            {
                StatisticEntiry items = new StatisticEntiry()
                {
                    RangeSearch = true,
                };
                // The first matching entry also supplies the sparse-node costs; see AddRange.
                bool first = true;

                for (int i = 0; i < Items.Count; i++)
                {
                    if (startWith)
                    {
                        if (Items[i].Match(start, startWith))
                        {
                            items.AddRange(Items[i], first);
                            first = false;
                        }
                    }
                    else
                    {
                        // Skips entries that lie wholly before start or wholly after end. Once a
                        // match has been taken, the first non-matching entry ends the scan, on the
                        // basis that entries are in key order.
                        if ((start != null && Items[i].EndKeyMatch(start, false) == false) || end != null && Items[i].StartKeyMatch(end, false) == false)
                        {
                            if (first == false)
                                break;
                        }
                        else
                        {
                            items.AddRange(Items[i], first);
                            first = false;
                        }
                    }
                }
                return items;
            }
            // Null when no entries exist; there is no fall back to GetEstimation here.
            return null;
        }
        /// <summary>
        /// Adds the node.
        /// </summary>
        /// <param name="indexNodeBase">The index node base.</param>
        public void AddNode(IndexLeafNode indexNodeBase)
        {
            if (Items == null)
            {
                Items = new List<StatisticEntiry>();
            }
            // Each leaf starts with one row per stored key entry, and the compare count equals the
            // entry count.
            StatisticEntiry entiry = new StatisticEntiry()
            {
                TotalRowCount = indexNodeBase.KeyCount,
                LeafNodeCompareCount = indexNodeBase.KeyCount,
                LeafNodeCount = 1,
                TotalLeafNodeSize = indexNodeBase.Size
            };
            if (indexNodeBase.KeyCount > 0)
            {
                int keyCount = indexNodeBase.KeyCount;
                // min and max track how many times a key repeats. width counts the extra repeats
                // in the current run.
                int min = keyCount;
                int max = 1;
                int width = 0;
                var keyEntries = indexNodeBase.GetKeys(null);
                // Assumes the keys are sorted, so equal keys sit next to each other. For example,
                // A,A,B,C,C,C gives keyCount 3, min 1 and max 3.
                for (int i = 1; i < indexNodeBase.KeyCount; i++)
                {
                    if (keyEntries[i].Compare(keyEntries[i - 1].Key) == 0)
                    {
                        width++;
                    }
                    else
                    {
                        keyCount -= width;
                        if (min > width + 1)
                        {
                            min = width + 1;
                        }
                        if (max < width + 1)
                        {
                            max = width + 1;
                        }
                        width = 0;
                    }
                }
                // Closes the last run, which the loop never reaches.
                keyCount -= width;
                if (min > width + 1)
                {
                    min = width + 1;
                }
                if (max < width + 1)
                {
                    max = width + 1;
                }
                entiry.KeyCount = keyCount;
                entiry.MinRowCount = min;
                entiry.MaxRowCount = max;
                entiry.StartKey = keyEntries[0].Key;
                entiry.EndKey = keyEntries[keyEntries.Length - 1].Key;
            }

            //索引统计
            IndexNodeBase node = indexNodeBase;
            // Walks to the root, counting each ancestor's keys and size as the cost of reaching
            // this leaf.
            while (node.ParentNode != null)
            {
                entiry.SparseNodeCount++;
                entiry.SparseNodeCompareCount += node.ParentNode.KeyCount;
                entiry.TotalSparseNodeSize += node.ParentNode.Size;
                node = node.ParentNode;
            }
            if (Items.Count > 0)
            {
                var lastEntiry = Items.LastOrDefault();
                // Leaves are merged into the last entry only, so the entry order follows the order
                // nodes are added.
                if (lastEntiry.CanCombine(entiry))
                {
                    lastEntiry.Combine(entiry);
                    return;
                }
            }
            Items.Add(entiry);
        }
        /// <summary>
        /// Compresses the specified maximum row.
        /// </summary>
        /// <param name="maxRow">The maximum row.</param>
        public void Compress(int maxRow)
        {
            if (Items == null)
                return;
            double difference = 0;
            // Each pass merges neighbours within the current tolerance, then widens the tolerance
            // until the count reaches maxRow.
            while (maxRow < Items.Count)
            {
                List<double> diffs = new List<double>();
                for (int i = 1; i < Items.Count;)
                {
                    double? diff;
                    // i does not advance after a merge, so the merged entry is tested against the
                    // next one.
                    if (CanCombine(Items[i], Items[i - 1], difference, out diff))
                    {
                        Items[i - 1].Combine(Items[i]);
                        Items.RemoveAt(i);
                    }
                    else
                    {
                        if (diff.HasValue)
                            diffs.Add(diff.Value);
                        i++;
                    }
                }
                diffs = diffs.OrderBy(s => s).ToList();
                // The tolerance rises by a middle-ranked gap. The loop ends when no gaps are left
                // to raise it, even above maxRow.
                if (Items.Count > maxRow && diffs.Count > Items.Count - maxRow)
                    difference += diffs[(Items.Count - maxRow) / 2];
                else
                    break;
            }
        }
        /// <summary>
        /// Determines whether the two specified entries can be combined.
        /// </summary>
        /// <param name="a">a.</param>
        /// <param name="b">The b.</param>
        /// <param name="difference">The difference.</param>
        /// <param name="maxdiff">The maxdiff.</param>
        /// <returns><c>true</c> if the entries can be combined; otherwise, <c>false</c>.</returns>
        private bool CanCombine(StatisticEntiry a, StatisticEntiry b, double difference, out double? maxdiff)
        {
            // Pooled mean rows per key. For example, 10 rows over 4 keys and 6 over 2 give 16 / 6
            // ≈ 2.67.
            double avg = Convert.ToDouble(a.TotalRowCount + b.TotalRowCount) / Convert.ToDouble(a.KeyCount + b.KeyCount);
            double variant = Math.Sqrt(Math.Pow(avg - a.MinRowCount, 2) + Math.Pow(avg - a.MaxRowCount, 2) + Math.Pow(avg - b.MinRowCount, 2) + Math.Pow(avg - b.MaxRowCount, 2)) / (a.KeyCount + b.KeyCount);
            // Each side fits if its own mean is within half the pooled spread plus the tolerance.
            // A negative value is how far it misses.
            var a_diff = variant / 2 + difference - Math.Abs(avg - a.MidRowCountPerKey);
            var b_diff = variant / 2 + difference - Math.Abs(avg - b.MidRowCountPerKey);
            maxdiff = null;
            if (a_diff < 0)
            {
                maxdiff = a_diff * -1;
            }
            if (b_diff < 0)
            {
                if (maxdiff == null || maxdiff.Value < b_diff * -1)
                    maxdiff = b_diff * -1;
            }
            // maxdiff holds the larger miss; null means both sides fit.
            return maxdiff == null;
        }
        /// <summary>
        /// Validates this instance.
        /// </summary>
        public void Validate()
        {
            // Totals are added to existing values, so calling this twice doubles them.
            Valid = false;
            if (Items != null)
            {
                for (int i = 0; i < Items.Count; i++)
                {
                    if (Items[i].Validate() == false)
                        return;
                    if (MaxRowCountVariant < Items[i].VarRowCountPerKey)
                        MaxRowCountVariant = Items[i].VarRowCountPerKey;
                    TotalRowCount += Items[i].TotalRowCount;
                    TotalKeyCount += Items[i].KeyCount;
                    TotalLeafNodeSize += Items[i].TotalLeafNodeSize;
                    TotalSparseNodeSize += Items[i].TotalSparseNodeSize;
                    SparseNodeCount += Items[i].SparseNodeCount;
                    LeafNodeCount += Items[i].LeafNodeCount;
                    SparseNodeCompareCount += Items[i].SparseNodeCompareCount;
                    LeafNodeCompareCount += Items[i].LeafNodeCompareCount;
                    // Entries must not overlap: each start must not exceed the previous end. The
                    // first failure leaves Valid false with partial totals.
                    if (i > 0 && Extensions.Compare(Items[i].StartKey, Items[i - 1].EndKey, true) > 0)
                        return;
                }
            }
            Valid = true;
        }
    }
}
