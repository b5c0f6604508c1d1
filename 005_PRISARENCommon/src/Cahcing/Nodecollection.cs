/*
 * Keeps index nodes in per-cluster hash tables, where cluster identities are 1-based so cluster n
 * lives at list slot n - 1, and each node's slot starts at its pointer's Position modulo the array
 * length, with linear probing on collision. AddNode inserts under InsertLockObject, growing a
 * cluster's array when it is full and rehashing its nodes, and also files the node into a
 * Position-sorted list once CreateOrderedNodes has been called. GetNode probes the same way to
 * find a node by pointer, and LoadNodes feeds a node list through AddNode while working out the
 * root sparse node from parent links.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRISAREN.Common.Cahcing
{
    public class NodeCollection
    {
        /// <summary>
        /// One exponent shared by every cluster: each growth adds 2^CurrentResizePow slots and then
        /// raises it by one, capped at MaxResizePow, so later growths and newly created clusters
        /// get larger arrays.
        /// </summary>
        private int CurrentResizePow = 0;
        /// <summary>
        /// all clusters count
        /// </summary>
        private List<int> _clusterCountList = null;
        /// <summary>
        /// Stays null until CreateOrderedNodes runs; while null, no sorted lists are kept and
        /// GetNodes returns null.
        /// </summary>
        private List<List<IndexNodeBase>> _orderedNodes;
        /// <summary>
        /// One open-addressing array per cluster, indexed by ClusterIdentity - 1; an array's length
        /// can exceed its node count, and empty slots are null.
        /// </summary>
        private List<IndexNodeBase[]> _nodes;
        /// <summary>
        /// Gets the current size.
        /// </summary>
        /// <returns>System.Int32.</returns>
        private int GetCurrentSize()
        {
            return Convert.ToInt32(Math.Pow(2, CurrentResizePow));
        }

        /// <summary>
        /// Guards AddNode, GetCountList and the array lookup in GetNode; GetNode's probe itself
        /// runs after this lock is released.
        /// </summary>
        public object InsertLockObject = new object();
        int MinResizePow = 4;
        int MaxResizePow = 16;

        public NodeCollection( int[] clusterlist, int minResizePow = 4, int maxResizePow = 16)
        {
            Load( clusterlist);
            MinResizePow = minResizePow;
            MaxResizePow = maxResizePow;
            CurrentResizePow = MinResizePow;
        }
        /// <summary>
        /// Loads the specified clusterlist.
        /// </summary>
        /// <param name="clusterlist">The clusterlist.</param>
        private void Load(int[] clusterlist)
        {
            // A null clusterlist leaves both lists null, so the lazy properties create them empty
            // and AddNode sizes each cluster from GetCurrentSize.
            if (clusterlist != null)
            {
                _clusterCountList = new List<int>();
                _nodes = new List<IndexNodeBase[]>();
                foreach (var c in clusterlist)
                {
                    ClusterCountList.Add(0);
                    Nodes.Add(new IndexNodeBase[c]);
                }
            }
        }
        /// <summary>
        /// Gets the cluster count list.
        /// </summary>
        /// <value>The cluster count list.</value>
        private List<int> ClusterCountList
        {
            get
            {
                if (_clusterCountList == null)
                {
                    lock (this)
                    {
                        if (_clusterCountList == null)
                        {
                            _clusterCountList = new List<int>();
                        }
                    }
                }
                return _clusterCountList;
            }
        }
        /// <summary>
        /// Gets the ordered nodes.
        /// </summary>
        /// <value>The ordered nodes.</value>
        private List<List<IndexNodeBase>> OrderedNodes
        {
            get
            {
                return _orderedNodes;
            }
        }
        /// <summary>
        /// Creates the ordered nodes.
        /// </summary>
        internal void CreateOrderedNodes()
        {
            _orderedNodes = new List<List<IndexNodeBase>>();
        }

        /// <summary>
        /// Gets the count list.
        /// </summary>
        /// <returns>System.Int32[].</returns>
        public int[] GetCountList()
        {
            // Returns a copy of the per-cluster node counts, index 0 holding cluster 1.
            lock (InsertLockObject)
            {
                return ClusterCountList.ToArray();
            }
        }
        /// <summary>
        /// Gets the nodes.
        /// </summary>
        /// <value>The nodes.</value>
        private List<IndexNodeBase[]> Nodes
        {
            get
            {
                if (_nodes == null)
                {
                    lock (this)
                    {
                        if (_nodes == null)
                        {
                            _nodes = new List<IndexNodeBase[]>();
                        }
                    }
                }
                return _nodes;
            }
        }
        /// <summary>
        /// Gets the nodes.
        /// </summary>
        /// <param name="clusterIdentity">The cluster identity.</param>
        /// <returns>System.Collections.Generic.List&lt;IndexNodeBase&gt;.</returns>
        public List<IndexNodeBase> GetNodes(short clusterIdentity)
        {
            if (OrderedNodes != null)
            {
                if (OrderedNodes.Count >= clusterIdentity)
                    return OrderedNodes?[clusterIdentity - 1];
            }
            return null;
        }
        /// <summary>
        /// Gets the node.
        /// </summary>
        /// <param name="nodePointer">The node pointer.</param>
        /// <returns>IndexNodeBase.</returns>
        internal IndexNodeBase GetNode(NodePointer nodePointer)
        {
            IndexNodeBase[] nodes = null;
            lock (InsertLockObject)
            {
                if (Nodes.Count >= nodePointer.ClusterIdentity)
                    nodes = Nodes[nodePointer.ClusterIdentity - 1];
            }
            if (nodes != null)
            {
                // Probing starts where InsertNode would have placed the node: Position 37 in a
                // 16-slot array starts at slot 5 and walks right, wrapping to 0.
                int p = nodePointer.Position % nodes.Length;
                int next = p;
                while (nodes[p] != null)
                {
                    // The NodePointer == operator matches on ClusterIdentity and Position, not on
                    // reference.
                    if (nodes[p].Pointer == nodePointer)
                    {
                        nodePointer.Node = nodes[p];
                        return nodePointer.Node;
                    }
                    else
                    {
                        p++;
                        if (nodes.Length == p)
                            p = 0;
                    }
                    // Stops after one full lap, so a full array without a match ends with null; an
                    // empty slot ends the search sooner.
                    if (p == next)
                        break;
                }
            }
            return null;
        }

        /// <summary>
        /// Adds a node.
        /// </summary>
        /// <param name="indexNodeBase">The index node base.</param>
        internal void AddNode(IndexNodeBase indexNodeBase)
        {
            lock (InsertLockObject)
            {
                IndexNodeBase[] baseNodes = null;
                // A new identity appends arrays of the current size for it and any skipped
                // identities below it, leaving baseNodes as the requested cluster's array.
                if (Nodes.Count < indexNodeBase.Pointer.ClusterIdentity)
                {
                    while (Nodes.Count < indexNodeBase.Pointer.ClusterIdentity)
                    {
                        baseNodes = new IndexNodeBase[GetCurrentSize()];
                        Nodes.Add(baseNodes);
                        ClusterCountList.Add(0);
                    }
                }
                else
                {
                    baseNodes = Nodes[indexNodeBase.Pointer.ClusterIdentity - 1];
                }
                // While the count is below the length a free slot exists, so the growth path below
                // runs once the count reaches the length.
                if (ClusterCountList[indexNodeBase.Pointer.ClusterIdentity - 1] < baseNodes.Length)
                {
                    if (InsertNode(indexNodeBase, baseNodes))
                    {
                        ClusterCountList[indexNodeBase.Pointer.ClusterIdentity - 1]++;
                        InsertOrderedNode(indexNodeBase);
                        return;
                    }
                }
                // The new length uses the step taken before the exponent rises: a 16-slot array at
                // exponent 4 becomes 32 and the exponent becomes 5.
                var newBaseNodes = new IndexNodeBase[baseNodes.Length + GetCurrentSize()];
                CurrentResizePow++;
                if (CurrentResizePow > MaxResizePow)
                {
                    CurrentResizePow = MaxResizePow;
                }
                // Every old slot is reinserted, since Position modulo the new length lands in
                // different slots.
                for (int i = 0; i < baseNodes.Length; i++)
                {
                    InsertNode(baseNodes[i], newBaseNodes);
                }
                if (InsertNode(indexNodeBase, newBaseNodes))
                {
                    ClusterCountList[indexNodeBase.Pointer.ClusterIdentity - 1]++;
                    InsertOrderedNode(indexNodeBase);
                }
                // The grown array replaces the old one only after all nodes are placed, still
                // under the lock.
                Nodes[indexNodeBase.Pointer.ClusterIdentity - 1] = newBaseNodes;
            }
        }


        /// <summary>
        /// Gets the root node.
        /// </summary>
        /// <value>The root node.</value>
        internal IndexSparseNode RootNode { get; private set; }
        /// <summary>
        /// Loads the nodes.
        /// </summary>
        /// <param name="nodes">The nodes.</param>
        internal void LoadNodes(List<IndexNodeBase> nodes)
        {
            // Maps a child's Position to the sparse node pointing at it; the key is Position
            // alone, not cluster identity.
            Dictionary<long, IndexSparseNode> parents = new Dictionary<long, IndexSparseNode>(nodes.Count);
            foreach (var node in nodes)
            {
                //解析索引引用
                if (node is IndexSparseNode)
                {
                    // Each key's left pointer plus the last key's right pointer covers the
                    // children a sparse node refers to.
                    var keys = node.GetKeys(null);
                    for (int i = 0; i < keys.Length; i++)
                    {
                        if (keys[i].LeftPointer != null)
                        {
                            parents[keys[i].LeftPointer.Position] = (IndexSparseNode)node;
                        }
                    }
                    if (keys[keys.Length - 1].RightPointer != null)
                    {
                        parents[keys[keys.Length - 1].RightPointer.Position] = (IndexSparseNode)node;
                    }
                }
                AddNode(node);
            }
            // Starts from any parent and climbs while the current node is itself recorded as a
            // child; the first with no entry is the root, and with no sparse nodes RootNode stays
            // null.
            RootNode = parents.Values.FirstOrDefault();
            while (RootNode != null && parents.ContainsKey(RootNode.Pointer.Position))
            {
                RootNode = parents[RootNode.Pointer.Position];
            }
        }

        /// <summary>
        /// Inserts the ordered node.
        /// </summary>
        /// <param name="indexNodeBase">The index node base.</param>
        private void InsertOrderedNode(IndexNodeBase indexNodeBase)
        {
            // Nodes added before CreateOrderedNodes was called never enter the sorted lists.
            if (OrderedNodes != null)
            {
                if (OrderedNodes.Count < indexNodeBase.Pointer.ClusterIdentity)
                {
                    while (OrderedNodes.Count < indexNodeBase.Pointer.ClusterIdentity)
                    {
                        OrderedNodes.Add(new List<IndexNodeBase>());
                    }
                }
                var orderNodes = OrderedNodes[indexNodeBase.Pointer.ClusterIdentity - 1];
                // Scans back from the end past larger Positions; the strict test puts an equal
                // Position after existing ones, and ascending input costs one comparison.
                int j = orderNodes.Count - 1;
                for (; j >= 0 && orderNodes[j].Pointer.Position > indexNodeBase.Pointer.Position; j--)
                    ;
                orderNodes.Insert(j + 1, indexNodeBase);
            }
        }

        /// <summary>
        /// Inserts the node.
        /// </summary>
        /// <param name="indexNodeBase">The index node base.</param>
        /// <param name="nodes">The nodes.</param>
        /// <returns><c>true</c> if the node was inserted, <c>false</c> otherwise.</returns>
        private bool InsertNode(IndexNodeBase indexNodeBase, IndexNodeBase[] nodes)
        {
            // Linear probe from Position modulo length: Position 5 in an 8-slot array with slots 5
            // and 6 taken lands in slot 7.
            int p = indexNodeBase.Pointer.Position % nodes.Length;
            int next = p;
            while (nodes[p] != null)
            {
                p++;
                if (p == next)
                    return false;
                if (nodes.Length == p)
                    p = 0;
            }
            nodes[p] = indexNodeBase;
            return true;
        }
    }
}
