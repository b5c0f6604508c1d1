using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PRISAREN.Common.Cahcing;
using PRISAREN.Common.Framework;

namespace PRISAREN.Common.Operation
{
    /// <summary>
    /// Collects the candidate values per index field, from literal filter values or from join
    /// results, and expands them into concrete index keys or a range for cost estimation and
    /// lookup.
    /// </summary>
    public class IndexSearchRequest
    {
        public List<byte[]>[] Values
        {
            get;
            private set;
        }
        public int FieldCount { get; set; }
        public IndexEntryBase[] IndexKeys
        {
            get;
            private set;
        }
        public PlanItemEstimation[] Joins
        {
            get;
            private set;
        }
        /// <summary>
        /// Returns true only when the value was newly added. Contains on a list of arrays compares
        /// references, so equal bytes held in different array instances are both kept. FieldCount
        /// must be set before the first value, since it fixes the array size.
        /// </summary>
        public bool AddValue(int index, byte[] value)
        {
            if (FieldCount <=0)
            {
                return false;
            }
            if(Values == null)
            {
                Values = new List<byte[]>[this.FieldCount];
            }
            if(Values[index]== null)
            {
                Values[index] = new List<byte[]>();
            }
            if(Values[index].Contains(value)== false)
            {
                Values[index].Add(value);
                return true;
            }
            return false;
        }
        public void AddJoin(int index, PlanItemEstimation joinRoot)
        {
            if (FieldCount <= 0)
            {
                return;
            }
            if (Joins == null)
            {
                Joins = new PlanItemEstimation[this.FieldCount];
            }
            Joins[index] = joinRoot;
        }
        /// <summary>
        /// A set start or end point makes this a range search and skips key expansion entirely.
        /// </summary>
        public void SetEstimatedCost(IndexData data, PlanItemEstimation estimation)
        {
            if(RangeSearch)
            {
                // A range bounds one field's bytes only. On an index of several fields the range
                // would skip the other fields' conditions, so such a search is never chosen.
                if(FieldCount > 1)
                {
                    estimation.Cost = double.MaxValue;
                    return;
                }
                estimation.AddRangeEstimation(data?.GetRangeEstimation(StartPoint, EndPoint, StartWith), data?.MaxLevel ?? 0);
                return;
            }
            // With joins, or with no index data, the row estimate is the product of the per-field
            // counts, ignoring fields with zero; for example 3 values on one field and a join of 5
            // rows on another give 15. With no index data there are no statistics, so the cost
            // becomes double.MaxValue.
            if (Joins != null || data == null)
            {
                double rowCount = 0;
                for (int i = 0; i < FieldCount; i++)
                {
                    double count = 0;
                    if (Values != null && Values[i] != null)
                    {
                        count = Values[i].Count;
                    }
                    if (Joins != null && Joins[i] != null)
                    {
                        count = count + Joins[i].RowCount;
                    }
                    if (count > 0)
                    {
                        if (rowCount > 0)
                        {
                            rowCount = rowCount * count;
                        }
                        else
                        {
                            rowCount = count;
                        }
                    }
                }
                estimation.AddEstimation(data?.GetEstimation(), data?.MaxLevel ?? 0, rowCount);
            }
            else
            {
                CreateKeys();
                foreach(var indexKey in IndexKeys ?? new IndexEntryBase[0])
                {
                    estimation.AddEstimation(data.GetEstimation(indexKey.Key), data.MaxLevel, 1);
                }
            }
        }
        public void ExecuteJoins(PlanItemContext context)
        {
            if (Joins != null)
            {
                for (int i = 0; i < FieldCount; i++)
                {
                    if (Joins[i] != null)
                    {
                        Joins[i].Context.Execute(context.Context.Response);
                        var result = Joins[i].Context.GetRootResult();
                        if (result != null && result.Keys != null)
                        {
                            foreach (int key in result.Keys)
                            {
                                // Join keys are written big-endian so their byte order matches
                                // numeric order when compared as index keys.
                                AddValue(i, BitConverter.GetBytes(key).Reverse().ToArray());
                            }
                        }
                    }
                }
                CreateKeys();
            }
        }
        /// <summary>
        /// Builds the cartesian product of the field values; for example 2 values on field 0 and 3
        /// on field 1 give 6 keys. Field 0 varies fastest: the key at position m takes value m mod
        /// its count, and each later field m divided by the product of the counts before it, mod
        /// its own count. Returns false when any field has no list or the product is zero, in which
        /// case IndexKeys is left empty or unchanged.
        /// </summary>
        public bool CreateKeys()
        {
            if(Values == null || Values[0] == null)
            {
                return false;
            }
            int i = Values[0].Count;
            for(int j=1; j<FieldCount;j++)
            {
                if(Values[j]== null)
                {
                    return false;
                }
                i *= Values[j].Count;
            }
            IndexKeys = new IndexEntryBase[i];
            if(i == 0)
            {
                return false;
            }
            for(int l=0; l < i; l++)
            {
                IndexKeys[l] = new IndexEntryBase();
            }
            int stride = 1;
            for(int n=0;n<FieldCount;n++)
            {
                for(int m=0;m< i;m++)
                {
                    IndexKeys[m].AddKey(Values[n][(m / stride) % Values[n].Count]);
                }
                stride *= Values[n].Count;
            }
            return true;
        }
        /// <summary>
        /// Marks keys present in both requests so a shared key can be recognised on either side.
        /// </summary>
        public void CalculateSameKeys(IndexSearchRequest exRequest)
        {
            if (exRequest.IndexKeys != null && this.IndexKeys != null)
            {
                for (int i = 0; i < this.IndexKeys.Length; i++)
                {
                    for (int j = 0; j < exRequest.IndexKeys.Length; j++)
                    {
                        if (this.IndexKeys[i].Key.Compare(exRequest.IndexKeys[j].Key, true) == 0)
                        {
                            this.IndexKeys[i].SameKeyCount = 1;
                            exRequest.IndexKeys[j].SameKeyCount = 1;
                        }
                    }
                }
            }
        }

        //range search stuff
        public bool RangeSearch
        {
            get
            {
                return StartPoint != null || EndPoint != null;
            }
        }
        /// <summary>
        /// Null means no bound on that side. With StartWith set, the comparison uses the prefix
        /// mode of Compare so a partial key can match.
        /// </summary>
        public int? CheckStartPointCondition(byte[] key)
        {
            if (StartPoint != null)
            {
                return key.Compare(StartPoint, !StartWith);
            }
            return null;
        }
        public int? CheckEndPointCondition(byte[] key)
        {
            if (EndPoint != null)
            {
                return key.Compare(EndPoint, !StartWith);
            }
            return null;
        }
        public byte[] StartPoint { get; set; }
        public byte[] EndPoint { get; set; }
        public bool StartWith { get; set; }
        /// <summary>
        /// >=
        /// </summary>
        public bool IncludeStart { get; set; }
        /// <summary>
        /// <=
        /// </summary>
        public bool IncludeEnd { get; set; }
    }
}
