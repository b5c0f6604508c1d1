/*
 * Is the persisted header of an index: counters, node limits, root and leaf pointers, and a node
 * count for each cluster. GetData serializes it into a binary record, and GetInstance parses the
 * same record back from a buffer at a given offset. Both use identical field order and widths and
 * BitConverter's machine byte order. Size should equal CalculateSize for the current cluster count
 * before GetData, since the buffer is sized from Size alone and the per-cluster counts follow the
 * fixed part.
 */
using PRISAREN.Common.Configuration;
using PRISAREN.Common.Framework;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;

namespace PRISAREN.Common.Cahcing
{
    public class IndexHeader
    {
        [JsonIgnore]
        public IndexDefinition Definition { get; set; }
        public bool Deleted { get; set; }
        public int DefinitionId { get; set; }
        public int Position { get; set; }
        public short Size { get; set; }
        /// <summary>
        /// Defaults for a new header; a parsed header takes the stored values instead.
        /// </summary>
        public short NodeMaxKeyCount { get; set; } = 10;
        public short NodeMinKeyCount { get; set; } = 5;
        public short CurrentClusterIdentity { get; set; } = 1;
        public int CurrentPosition { get; set; }
        public int[] ClusterNodeCounts { get; set; }
        public long ItemsCount { get; set; }
        public long LastUpdateTime { get; set; }
        public short RootLevel { get; set; }
        public NodePointer RootNodePointer { get; set; }
        public NodePointer FirstLeafNodePointer { get; set; }
        public NodePointer LastLeafNodePointer { get; set; }
        /// <summary>
        /// Excluded from JSON and absent from the binary record, so a parsed header always has
        /// these defaults.
        /// </summary>
        [JsonIgnore]
        public int NodeMaxSize = 512;
        [JsonIgnore]
        public int MaxFileSize = int.MaxValue;

        /// <summary>
        /// Counts 52 bytes of fixed fields and 4 bytes per cluster count. The 52 are 34 bytes of
        /// scalars plus three 6-byte pointer slots, each a 2-byte cluster and a 4-byte position.
        /// With CurrentClusterIdentity 3 the size is 64.
        /// </summary>
        public short CalculateSize()
        {
            short result = 52;
            for (int i = 0; i < CurrentClusterIdentity; i++)
            {
                result += 4;
            }
            return result;
        }

        /// <summary>
        /// Reads starting at position within data. Size is read first and bounds the cluster-count
        /// loop, so a record holding fewer counts than CurrentClusterIdentity leaves the missing
        /// entries at 0.
        /// </summary>
        public static IndexHeader GetInstance(int position, byte[] data)
        {
            int index = position;
            IndexHeader header = new IndexHeader();
            header.Position = position;
            header.Size = BitConverter.ToInt16(data, index);
            index += 2;
            header.DefinitionId = BitConverter.ToInt32(data, index);
            index += 4;
            header.NodeMaxKeyCount = BitConverter.ToInt16(data, index);
            index += 2;
            header.NodeMinKeyCount = BitConverter.ToInt16(data, index);
            index += 2;
            header.CurrentClusterIdentity = BitConverter.ToInt16(data, index);
            index += 2;
            header.CurrentPosition = BitConverter.ToInt32(data, index);
            index += 4;
            header.ItemsCount = BitConverter.ToInt64(data, index);
            index += 8;
            header.LastUpdateTime = BitConverter.ToInt64(data, index);
            index += 8;
            header.RootLevel = BitConverter.ToInt16(data, index);
            index += 2;
            short nodeClusterIdentity = BitConverter.ToInt16(data, index);
            // A non-positive cluster identity marks an absent pointer, since GetData leaves that
            // slot zeroed; the slot is then skipped by NodePointer.Size bytes.
            if (nodeClusterIdentity > 0)
            {
                index += 2;
                header.RootNodePointer = new NodePointer() { ClusterIdentity = nodeClusterIdentity, Position = BitConverter.ToInt32(data, index) };
                index += 4;
            }
            else
            {
                index += NodePointer.Size;
            }
            nodeClusterIdentity = BitConverter.ToInt16(data, index);
            if (nodeClusterIdentity > 0)
            {
                index += 2;
                header.FirstLeafNodePointer = new NodePointer() { ClusterIdentity = nodeClusterIdentity, Position = BitConverter.ToInt32(data, index) };
                index += 4;
            }
            else
            {
                index += NodePointer.Size;
            }
            nodeClusterIdentity = BitConverter.ToInt16(data, index);
            if (nodeClusterIdentity > 0)
            {
                index += 2;
                header.LastLeafNodePointer = new NodePointer() { ClusterIdentity = nodeClusterIdentity, Position = BitConverter.ToInt32(data, index) };
                index += 4;
            }
            else
            {
                index += NodePointer.Size;
            }
            header.ClusterNodeCounts = new int[header.CurrentClusterIdentity];
            for (int i = 0; i < header.ClusterNodeCounts.Length; i++)
            {
                // Stops at the record's end, Position plus Size, so counts are never read past it.
                if (header.Size + header.Position <= index)
                {
                    break;
                }
                header.ClusterNodeCounts[i] = BitConverter.ToInt32(data, index);
                index += 4;
            }
            return header;
        }

        /// <summary>
        /// Writes from offset 0 of a new array of Size bytes. Size must cover every
        /// ClusterNodeCounts entry, or the copy throws.
        /// </summary>
        public byte[] GetData()
        {
            byte[] data = new byte[Size];
            int index = 0;
            BitConverter.GetBytes(Size).CopyTo(data, index);
            index += 2;
            BitConverter.GetBytes(DefinitionId).CopyTo(data, index);
            index += 4;
            BitConverter.GetBytes(NodeMaxKeyCount).CopyTo(data, index);
            index += 2;
            BitConverter.GetBytes(NodeMinKeyCount).CopyTo(data, index);
            index += 2;
            BitConverter.GetBytes(CurrentClusterIdentity).CopyTo(data, index);
            index += 2;
            BitConverter.GetBytes(CurrentPosition).CopyTo(data, index);
            index += 4;
            BitConverter.GetBytes(ItemsCount).CopyTo(data, index);
            index += 8;
            BitConverter.GetBytes(LastUpdateTime).CopyTo(data, index);
            index += 8;
            BitConverter.GetBytes(RootLevel).CopyTo(data, index);
            index += 2;
            // A null pointer leaves its slot zeroed, which GetInstance reads back as null.
            if (RootNodePointer != null)
            {
                BitConverter.GetBytes(RootNodePointer.ClusterIdentity).CopyTo(data, index);
                index += 2;
                BitConverter.GetBytes(RootNodePointer.Position).CopyTo(data, index);
                index += 4;
            }
            else
            {
                index += NodePointer.Size;
            }
            if (FirstLeafNodePointer != null)
            {
                BitConverter.GetBytes(FirstLeafNodePointer.ClusterIdentity).CopyTo(data, index);
                index += 2;
                BitConverter.GetBytes(FirstLeafNodePointer.Position).CopyTo(data, index);
                index += 4;
            }
            else
            {
                index += NodePointer.Size;
            }
            if (LastLeafNodePointer != null)
            {
                BitConverter.GetBytes(LastLeafNodePointer.ClusterIdentity).CopyTo(data, index);
                index += 2;
                BitConverter.GetBytes(LastLeafNodePointer.Position).CopyTo(data, index);
                index += 4;
            }
            else
            {
                index += NodePointer.Size;
            }
            if (ClusterNodeCounts != null)
            {
                for (int i = 0; i < ClusterNodeCounts.Length; i++)
                {
                    BitConverter.GetBytes(ClusterNodeCounts[i]).CopyTo(data, index);
                    index += 4;
                }
            }
            return data;
        }
    }
}
