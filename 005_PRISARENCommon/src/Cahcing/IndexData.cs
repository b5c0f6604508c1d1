/*
 * Maintains a disk-backed B+ tree index for one data collection. Leaf nodes hold key and data
 * pointer entries and are chained left and right; sparse nodes hold separator keys with left and
 * right child pointers; a header records the root, the first and last leaves, the item count and
 * the allocation position. Nodes are resolved lazily from pointers through a node cache and
 * storage, and when a transaction is given each change goes to storage together with the header.
 * Lookups descend from the root with FindLeafNode and then walk leaves, merging in values an open
 * transaction added or removed; inserts split full nodes upward, and removes redistribute or merge
 * nodes that underflow. Load must run first so Header is set, because almost every member reads
 * it.
 */
using PRISAREN.Common.Configuration;
using PRISAREN.Common.Framework;
using PRISAREN.Common.Locking;
using PRISAREN.Common.Operation;
using PRISAREN.Common.Storage;
using System;
using System.Collections.Generic;

namespace PRISAREN.Common.Cahcing
{
    /// <summary>
    /// One instance serves one index definition on one collection; its node objects, cached
    /// neighbour links and header are shared by all callers, and the insert and remove paths lock
    /// the nodes they change.
    /// </summary>
    public class IndexData
    {
        /// <summary>
        /// Cache of every node created or loaded, grouped by cluster; Nodes builds it lazily, and
        /// GetNode looks here before reading storage.
        /// </summary>
        private NodeCollection _nodes;
        private StatisticsCollection _statistics;
        /// <summary>
        /// Root, first leaf and last leaf are cached objects resolved from the header pointers on
        /// first read; their setters write the pointers back to the header.
        /// </summary>
        private IndexSparseNode _rootNode;
        private IndexLeafNode _firstLeafNode;
        private IndexLeafNode _lastLeafNode;
        /// <summary>
        /// Guards the header counters that many paths change: ItemsCount, and the CurrentPosition
        /// and CurrentClusterIdentity allocation cursor used in CreateNode.
        /// </summary>
        private object HeaderLockObject = new object();


        /// <summary>
        /// Each size is computed once from Definition and Header and then reused, so Header must be
        /// loaded before the first read, and later header changes to node sizes are not seen.
        /// </summary>
        private int? _leafNodeMaxSize;
        private int? _leafNodeHeaderSize;
        private int? _sparseNodeMaxSize;
        private int? _sparseNodeHeaderSize;

        /// <summary>
        /// Header stays null until Load runs.
        /// </summary>
        public IndexData(DataCollection collection, IndexDefinition definition)
        {
            Collection = collection;
            Definition = definition;
        }

        public DataCollection Collection { get; }

        public IndexDefinition Definition { get; }

        /// <summary>
        /// Set only by Load.
        /// </summary>
        public IndexHeader Header { get; private set; }

        /// <summary>
        /// Builds the node cache on first use, under a lock on this instance with a second null
        /// check inside, so only one thread creates it; the cluster layout comes from the header
        /// when it holds saved counts and is otherwise estimated from the collection's row count.
        /// </summary>
        public NodeCollection Nodes
        {
            get
            {
                if (_nodes == null)
                {
                    lock (this)
                    {
                        if (_nodes == null)
                        {
                            // Counts saved by UpdateHeader let the cache recreate the cluster
                            // layout the index was written with.
                            if (Header != null && Header.ClusterNodeCounts != null)
                            {
                                _nodes = new NodeCollection(Header.ClusterNodeCounts);
                            }
                            else
                            {
                                // nodeMax is the midpoint of the minimum and maximum keys per
                                // node, used as the expected fill; for example, a maximum of 40
                                // and a minimum of 20 give 30.
                                int nodeMax = (Header.NodeMaxKeyCount + Header.NodeMinKeyCount) / 2;
                                // Collection.Count / nodeMax is an integer division, so with 1000
                                // rows and nodeMax 30 it yields 33, and leafNodeCount is 34.
                                int leafNodeCount = (int)Math.Ceiling((decimal)(Collection.Count / nodeMax)) + 1;
                                // One sparse node is counted per nodeMax leaves, so 34 leaves at
                                // nodeMax 30 give 1.
                                int sparceNodeCount = (leafNodeCount / nodeMax);
                                int lastSparceNodeCount = sparceNodeCount;
                                // Each pass adds the next level up, which is the level below
                                // divided by nodeMax, until a level has at most one node; for
                                // 10000 leaves at nodeMax 30 the counts are 333, then 11, then 0,
                                // so sparceNodeCount ends at 344.
                                while(lastSparceNodeCount > 1)
                                {
                                    lastSparceNodeCount = lastSparceNodeCount / nodeMax;
                                    sparceNodeCount += lastSparceNodeCount;
                                }
                                // Estimated bytes for all nodes, with each node sized at the
                                // largest a leaf or sparse node may occupy.
                                int totalSize = (leafNodeCount * LeafNodeMaxSize) + (sparceNodeCount * SparseNodeMaxSize);
                                // Clusters needed when each holds at most MaxFileSize bytes; 10000
                                // bytes with a MaxFileSize of 4096 needs 3.
                                int clusterCount = (int)Math.Ceiling((double)totalSize / (double)Header.MaxFileSize);
                                int[] cluster = new int[clusterCount];
                               
                                // Nodes per cluster is MaxFileSize divided by the average node
                                // size; 4096 over an average of 512 gives 8.
                                int nodesCount = Header.MaxFileSize / (totalSize / (leafNodeCount + sparceNodeCount));
                                int rowCount =  leafNodeCount + sparceNodeCount;
                                // Clusters are filled in order: each full one gets nodesCount, the
                                // next gets what is left, and any after that get 1, so no count in
                                // this loop is 0. For example, 20 nodes at 8 per cluster over 3
                                // clusters give 8, 8 and 4.
                                for (int i = 0; i < cluster.Length; i++)
                                {
                                    if(rowCount >= nodesCount)
                                    {
                                        cluster[i] = nodesCount;
                                        rowCount -= nodesCount;
                                    }
                                    else
                                    {
                                        if (rowCount > 1)
                                            cluster[i] = rowCount;
                                        else
                                            cluster[i] = 1;
                                        rowCount = 0;
                                    }
                                    
                                }
                                _nodes = new NodeCollection(cluster);
                            }
                        }
                    }
                }
                return _nodes;
            }
        }
        /// <summary>
        /// Fetched from the collection by index name on first read; a null result is fetched again
        /// on the next read, because the field stays null.
        /// </summary>
        public StatisticsCollection Statistics
        {
            get
            {
                if (_statistics == null)
                {
                    _statistics = Collection.GetStatistics(Definition.Name);
                }
                return _statistics;
            }
        }
        /// <summary>
        /// The getter loads the root from Header.RootNodePointer and stamps Header.RootLevel on it,
        /// and descents count levels down from there; it stays null while the header holds no root
        /// pointer.
        /// </summary>
        public IndexSparseNode RootNode
        {
            get
            {
                if (_rootNode == null)
                {
                    if (Header != null && Header.RootNodePointer != null)
                    {
                        _rootNode = (IndexSparseNode)GetNode(Header.RootNodePointer);
                        _rootNode.Level = Header.RootLevel;
                    }
                }
                return _rootNode;
            }
            // Setting a node also stores its pointer and level in the header; setting null leaves
            // the header as it was, which is why the root-collapse path in RemoveEntry clears
            // Header.RootNodePointer itself.
            set
            {
                _rootNode = value;
                if (_rootNode != null)
                {
                    Header.RootNodePointer = _rootNode.Pointer;
                    Header.RootLevel = _rootNode.Level;
                }
            }
        }

        /// <summary>
        /// Leftmost leaf of the chain, resolved from Header.FirstLeafNodePointer; a null value
        /// given to the setter is not written to the header.
        /// </summary>
        public IndexLeafNode FirstLeafNode
        {
            get
            {
                if (_firstLeafNode == null)
                {
                    if (Header != null && Header.FirstLeafNodePointer != null)
                    {
                        _firstLeafNode = (IndexLeafNode)GetNode(Header.FirstLeafNodePointer);
                    }
                }
                return _firstLeafNode;
            }
            set
            {
                _firstLeafNode = value;
                if (_firstLeafNode != null)
                {
                    Header.FirstLeafNodePointer = _firstLeafNode.Pointer;
                }
            }
        }

        /// <summary>
        /// Rightmost leaf, used as the insert target while there is no root; splits and merges
        /// reassign it whenever they change which leaf is last.
        /// </summary>
        public IndexLeafNode LastLeafNode
        {
            get
            {
                if (_lastLeafNode == null)
                {
                    if (Header != null && Header.LastLeafNodePointer != null)
                    {
                        _lastLeafNode = (IndexLeafNode)GetNode(Header.LastLeafNodePointer);
                    }
                }
                return _lastLeafNode;
            }
            set
            {
                _lastLeafNode = value;
                if (_lastLeafNode != null)
                {
                    Header.LastLeafNodePointer = _lastLeafNode.Pointer;
                }
            }
        }
        /// <summary>
        /// Height of the tree: 1 when there is no root, otherwise the root's level, where a sparse
        /// node directly above the leaves has level 1.
        /// </summary>
        public int MaxLevel
        {
            get
            {
                if (RootNode == null)
                {
                    return 1;
                }
                return RootNode.Level;
            }
        }

        /// <summary>
        /// With a fixed key size, a leaf holds one entry (KeySize plus DataPointer.Size) per
        /// allowed key plus the leaf header; if that exceeds Header.NodeMaxSize, the size is cut
        /// back so the space after the header is a whole number of entries.
        /// </summary>
        public int LeafNodeMaxSize
        {
            get
            {
                if (!_leafNodeMaxSize.HasValue)
                {
                    if (Definition.FixKeySize)
                    {
                        // Example with 12-byte entries, 40 keys and a 20-byte header: 12 * 40 + 20
                        // = 500.
                        _leafNodeMaxSize = (Definition.KeySize + DataPointer.Size) * Header.NodeMaxKeyCount + LeafNodeHeaderSize;
                        if (Header.NodeMaxSize < _leafNodeMaxSize)
                        {
                            // With a NodeMaxSize of 400 in that example, (400 - 20) % 12 = 8, so
                            // the leaf size becomes 392, which leaves 372 bytes, exactly 31
                            // entries.
                            int count = (Header.NodeMaxSize - LeafNodeHeaderSize) % (Definition.KeySize + DataPointer.Size);
                            _leafNodeMaxSize = Header.NodeMaxSize - count;
                        }

                    }
                    else
                    {
                        // Variable-size keys get the full configured node size.
                        _leafNodeMaxSize = Header.NodeMaxSize;
                    }
                }
                return _leafNodeMaxSize.Value;
            }
        }

        /// <summary>
        /// Two NodePointer slots plus IndexNodeBase.DefinitionSize.
        /// </summary>
        public int LeafNodeHeaderSize
        {
            get
            {
                if (!_leafNodeHeaderSize.HasValue)
                {
                    _leafNodeHeaderSize = NodePointer.Size + NodePointer.Size + IndexNodeBase.DefinitionSize;
                }
                return _leafNodeHeaderSize.Value;
            }
        }

        /// <summary>
        /// A sparse node holds one key and child pointer per allowed key plus one extra child
        /// pointer, since n keys separate n + 1 children, plus its header; the cut-back keeps a
        /// whole number of key and pointer pairs after the extra pointer and the header.
        /// </summary>
        public int SparseNodeMaxSize
        {
            get
            {
                if (!_sparseNodeMaxSize.HasValue)
                {
                    if (Definition.FixKeySize)
                    {
                        // Example with an 8-byte key, an 8-byte NodePointer, 40 keys and a 10-byte
                        // header: 16 * 40 + 8 + 10 = 658.
                        _sparseNodeMaxSize = (Definition.KeySize + NodePointer.Size) * Header.NodeMaxKeyCount + NodePointer.Size + SparseNodeHeaderSize;
                        if (Header.NodeMaxSize < _sparseNodeMaxSize)
                        {
                            // With a NodeMaxSize of 600 in that example, (600 - 8 - 10) % 16 = 6,
                            // so the size becomes 594, leaving exactly 36 pairs after the extra
                            // pointer and the header.
                            int count = (Header.NodeMaxSize - NodePointer.Size - SparseNodeHeaderSize) % (Definition.KeySize + NodePointer.Size);
                            _sparseNodeMaxSize = Header.NodeMaxSize - count;
                        }
                    }
                    else
                    {
                        _sparseNodeMaxSize = Header.NodeMaxSize;
                    }
                }
                return _sparseNodeMaxSize.Value;
            }
        }

        public int SparseNodeHeaderSize
        {
            get
            {
                if (!_sparseNodeHeaderSize.HasValue)
                {
                    // Only the definition block, without the two pointer slots a leaf header
                    // carries.
                    _sparseNodeHeaderSize = IndexNodeBase.DefinitionSize;
                }
                return _sparseNodeHeaderSize.Value;
            }
        }

        /// <summary>
        /// Copies the cache's current node count per cluster into the header, so the next load can
        /// rebuild the same cache layout; AddChangeHistory calls it before each write of a live
        /// node.
        /// </summary>
        public void UpdateHeader()
        {
            Header.ClusterNodeCounts = Nodes.GetCountList();
        }

        /// <summary>
        /// Skips null and deleted nodes; for a leaf with a loaded right neighbour it runs the
        /// pairwise check ValidateNodes, which also assigns the neighbour's ParentNode through
        /// SetRightNodeParent.
        /// </summary>
        public void ValidateNode(IndexNodeBase indexNodeBase, bool validateChilds = true)
        {
            if (indexNodeBase == null || indexNodeBase.Deleted)
            {
                return;
            }

            if (!indexNodeBase.IsLeaf)
            {
                IndexEntryBase[] indexEntries = indexNodeBase.GetKeys();
                for (int i = 0; i < indexEntries.Length; i++)
                {
                    if (indexEntries[i].LeftPointer == indexEntries[i].RightPointer)
                    {
                    }
                    if (i + 1 < indexEntries.Length)
                    {
                        if (indexEntries[i].RightPointer != indexEntries[i + 1].LeftPointer)
                        {
                        }
                    }
                }
            }
            else
            {
                if (((IndexLeafNode)indexNodeBase).RightNode != null)
                {
                    ValidateNodes((IndexLeafNode)indexNodeBase, ((IndexLeafNode)indexNodeBase).RightNode);
                }
            }
        }

        /// <summary>
        /// Starts from the root only, so an index without a root is not checked.
        /// </summary>
        public void ValidateNodes()
        {
            if (RootNode != null)
            {
                ValidateNode(RootNode);
            }
        }

        /// <summary>
        /// Collects data ids for either a list of exact keys or a range; with a transaction id,
        /// that transaction's changes to this collection are merged in, dropping the ids it removed
        /// and adding the ids it inserted, so the caller sees its own uncommitted state.
        /// </summary>
        public List<int> GetValues(IndexSearchRequest request, Guid? transactionId = null)
        {
            List<int> dataPointers = new List<int>();
         
            TransactionIndexCollection transactionIndexCollection = null;
            if (transactionId != null)
            {
                // A transaction that is not found gives null through the null-conditional call,
                // and then only stored entries are searched.
                transactionIndexCollection = Collection.TransactionManager.GetTransaction(transactionId.Value)?.GetIndexCollection(Collection.Definition.Name);
            }
            if (request != null && request.IndexKeys != null && !request.RangeSearch)
            {
                // Each key is looked up separately and the results are appended, so a data id
                // reachable through several keys appears once per key.
                foreach (IndexEntryBase indexEntry in request.IndexKeys)
                {
                    if (indexEntry != null && indexEntry.Key != null)
                    {
                        IndexLeafNode startNode = FindLeafNode(indexEntry.Key);
                        // For a unique index only the first equal entry in the reached leaf is
                        // taken, by SeekKey; otherwise SearchKey walks leftward, because equal
                        // keys may span several leaves.
                        if (Definition.IsUnique)
                        {
                            SeekKey(startNode, indexEntry.Key, dataPointers, transactionIndexCollection?.GetIndexRemovedValues(Definition.Id, indexEntry.Key));
                        }
                        else
                        {
                            SearchKey(startNode, indexEntry.Key, dataPointers, transactionIndexCollection?.GetIndexRemovedValues(Definition.Id, indexEntry.Key));
                        }
                        // Ids the transaction inserted under this key are appended after the
                        // stored ones.
                        if (transactionIndexCollection != null)
                        {
                            List<int> valueIds = transactionIndexCollection.GetIndexValues(Definition.Id, indexEntry.Key);
                            if (valueIds != null)
                                dataPointers.AddRange(valueIds);
                        }
                    }
                }
            }
            else if (request.RangeSearch)
            {
                // A start point without prefix matching runs the walk rightward from the start;
                // otherwise it runs leftward from the end point.
                IndexLeafNode startNode;
                if (request.StartPoint != null && !request.StartWith)
                {
                    // The descent lands on the rightmost leaf that may hold StartPoint, so equal
                    // keys further left would be missed by a rightward walk; when the start is
                    // inclusive, SearchKey first collects those from the left neighbour onward.
                    startNode = FindLeafNode(request.StartPoint);
                    if (request.IncludeStart)
                    {
                        List<int> removedValues = transactionIndexCollection?.GetIndexRemovedValues(Definition.Id, request.StartPoint);
                        this.LoadLeftNode(startNode);
                        if (startNode.LeftNode != null)
                            SearchKey(startNode.LeftNode, request.StartPoint, dataPointers, removedValues);
                    }
                    // checkStart is true, so entries before the start bound in the first leaf are
                    // skipped.
                    SearchRangeKey(startNode, request, dataPointers, transactionIndexCollection,  false, true, true);
                }
                else
                {

                    // Descends by EndPoint, comparing by prefix when StartWith is set, and then
                    // walks leftward, collecting entries until the start bound fails.
                    startNode = FindLeafNode(request.EndPoint, request.StartWith);
                    SearchRangeKey(startNode, request, dataPointers, transactionIndexCollection, true, true, true);
                }

            }
            return dataPointers;
        }

        /// <summary>
        /// Scans one leaf from the front and takes the first entry equal to key; if the transaction
        /// removed that id nothing is added, so the result is at most one id.
        /// </summary>
        public void SeekKey(IndexLeafNode indexLeafNode, byte[] key,  List<int> dataPointers, List<int> removedValues)
        {
            if (indexLeafNode != null)
            {
                IndexEntryBase[] entries = indexLeafNode.GetKeys();
                if (entries != null)
                {
                    for (int i = 0; i < entries.Length; i++)
                    {
                        if (entries[i].Compare(key) == 0)
                        {
                            if (removedValues != null && removedValues.Contains(entries[i].DataPointer.Id))
                            {
                                break;
                            }
                            dataPointers.Add(entries[i].DataPointer.Id);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks leftward from the given leaf. Each leaf is scanned from its last entry down: equal
        /// entries are added unless the transaction removed them, and the first entry that compares
        /// positive ends the walk, since the scan has moved past the key. A leaf scanned without
        /// such an entry may have more equal keys in its left neighbour, so the walk continues
        /// there.
        /// </summary>
        public void SearchKey(IndexLeafNode indexLeafNode, byte[] key, List<int> dataPointers, List<int> removedValues)
        {
            while (indexLeafNode != null)
            {
                IndexEntryBase[] entries = indexLeafNode.GetKeys();
                if (entries == null)
                    break;
                // include starts false for a unique index, so a unique search never leaves the
                // first leaf. Example for a non-unique index: entries a, b, b, c searched for b
                // from the end; c is skipped, both b entries are added, and a stops the walk.
                bool include = !Definition.IsUnique;
                for (int i = entries.Length - 1; i >= 0; i--)
                {
                    int compare = entries[i].Compare(key);
                    if (compare == 0)
                    {
                        if (removedValues == null || !removedValues.Contains(entries[i].DataPointer.Id))
                            dataPointers.Add(entries[i].DataPointer.Id);
                        if (Definition.IsUnique)
                        {
                            break;
                        }
                    }
                    if (compare > 0)
                    {
                        include = false;
                        break;
                    }
                }
                if (!include)
                {
                    break;
                }
                // The left neighbour is loaded from its pointer if it is not cached; a null
                // pointer ends the walk.
                LoadLeftNode(indexLeafNode);
                indexLeafNode = indexLeafNode.LeftNode;
            }
        }

        /// <summary>
        /// Walks leaves from the given one, rightward by default or leftward when invertDirection
        /// is set, adding each id that lies within the request's bounds and was not removed by the
        /// transaction. checkStart and checkEnd mark which bounds still need testing: the bound
        /// nearest the walk's origin is tested until one entry passes it, and the far bound ends
        /// the walk when it fails. The loop stops once both flags are false, or when a leaf has no
        /// key array.
        /// </summary>
        public void SearchRangeKey(IndexLeafNode indexLeafNode, IndexSearchRequest request, List<int> dataPointers, TransactionIndexCollection transactionIndexCollection, bool invertDirection = false, bool checkStart = true, bool checkEnd = true)
        {
            while (indexLeafNode != null)
            {
                IndexEntryBase[] entries = indexLeafNode.GetKeys();
                if (entries != null)
                {
                    if (invertDirection)
                    {
                        for (int i = entries.Length - 1; i >= 0; i--)
                        {
                            if (checkEnd)
                            {
                                // Walking leftward, the end bound is tested first: entries beyond
                                // it, or equal to it when it is exclusive and no prefix search
                                // applies, are skipped, and the first entry that passes turns the
                                // check off for the rest of the walk. A null result applies no end
                                // bound.
                                int? endCheck = request.CheckEndPointCondition(entries[i].Key);
                                if (endCheck != null)
                                {
                                    if (endCheck < 0 || (!request.IncludeEnd && !request.StartWith && endCheck == 0))
                                    {
                                        continue;
                                    }
                                }
                                checkEnd = false;
                            }
                            // The start bound is checked on every entry; the first failure clears
                            // checkStart and breaks, and since checkEnd was already cleared to
                            // reach this point, the whole walk ends.
                            int? startCheck = request.CheckStartPointCondition(entries[i].Key);
                            if (startCheck != null)
                            {
                                if (startCheck > 0 || (!request.IncludeStart && !request.StartWith && startCheck == 0))
                                {
                                    checkStart = false;
                                    break;
                                }
                            }


                            List<int> removedValues = transactionIndexCollection?.GetIndexRemovedValues(Definition.Id, entries[i].Key);
                            if (removedValues == null || !removedValues.Contains(entries[i].DataPointer.Id))
                                dataPointers.Add(entries[i].DataPointer.Id);
                        }
                    }
                    else
                    {
                        for (int i = 0; i < entries.Length; i++)
                        {
                            // Walking rightward, the mirror applies: entries before the start
                            // bound are skipped until one passes, and an exact match counts when
                            // the start is inclusive or the search is by prefix.
                            if (checkStart)
                            {
                                int? startCheck = request.CheckStartPointCondition(entries[i].Key);
                                if (startCheck != null)
                                {
                                    if ((request.IncludeStart || request.StartWith) && startCheck == 0)
                                    {
                                    }
                                    else if (startCheck >= 0)
                                    {
                                        continue;
                                    }
                                }
                                checkStart = false;
                            }
                            // The end bound is tested on every entry; the first failure clears
                            // checkEnd and breaks, and since checkStart was already cleared to
                            // reach this point, the outer loop ends too.
                            int? endCheck = request.CheckEndPointCondition(entries[i].Key);
                            if (endCheck != null)
                            {
                                if ((request.IncludeEnd || request.StartWith) && endCheck == 0)
                                {
                                }
                                else if (endCheck <= 0)
                                {
                                    checkEnd = false;
                                    break;
                                }
                            }

                            List<int> removedValues = transactionIndexCollection?.GetIndexRemovedValues(Definition.Id, entries[i].Key);
                            if (removedValues == null || !removedValues.Contains(entries[i].DataPointer.Id))
                                dataPointers.Add(entries[i].DataPointer.Id);
                        }
                    }
                    // Both bounds settled means the range is exhausted; otherwise the walk moves
                    // to the neighbour loaded from its pointer and ends when there is none.
                    if (!checkStart && !checkEnd)
                    {
                        break;
                    }
                    if (invertDirection)
                    {
                        LoadLeftNode(indexLeafNode);
                        indexLeafNode = indexLeafNode.LeftNode;
                    }
                    else
                    {

                        LoadRightNode(indexLeafNode);
                        indexLeafNode = indexLeafNode.RightNode;
                    }
                }
                else
                    break;
            }
        }

        /// <summary>
        /// Returns true only when the index is unique and key is already present, which
        /// ValidateItem treats as a constraint violation; a non-unique index always returns false.
        /// </summary>
        public bool CheckUnique(byte[] key)
        {
            if (!Definition.IsUnique)
            {
                return false;
            }
            return KeyContains(key);
        }

        /// <summary>
        /// The estimation methods return null when statistics are missing or were marked invalid by
        /// UpdateStatistics, so callers must read null as no estimate.
        /// </summary>
        public StatisticEntiry GetEstimation()
        {
            if(Statistics != null && Statistics.Valid)
            {
                return Statistics.GetEstimation();
            }
            return null;
        }

        public StatisticEntiry GetEstimation(byte[] value)
        {
            if (Statistics != null && Statistics.Valid)
            {
                return Statistics.GetItem(value);
            }
            return null;
        }

        public StatisticEntiry GetRangeEstimation(byte[] start, byte[] end, bool startWith)
        {
            if (Statistics != null && Statistics.Valid)
            {
                return Statistics.GetRangeEstimation(start, end, startWith);
            }
            return null;
        }

        /// <summary>
        /// Applies the key changes a transaction staged for this index: keys in IndexInsert are
        /// added and keys in IndexRemove are removed, with the two roles swapped when the
        /// transaction rolls back. Inserts are handled before removals. An item the definition
        /// rejects, or one without a transaction, changes nothing.
        /// </summary>
        public void AddItem(DataItem data)
        {
            if (Definition.ValidateItem(data))
            {
                if(data.Transaction == null)
                {
                    return;
                }
                if (data.Transaction.IndexInsert.ContainsKey(Definition.Id))
                {
                    foreach (var item in data.Transaction.IndexInsert[Definition.Id])
                    {
                        if (data.Transaction.Rollback)
                        {
                            RemoveItem(item, data.Id, data.Transaction);
                        }
                        else
                        {
                            AddItem(item, data.Id, data.Transaction);
                        }
                    }
                }
                if (data.Transaction.IndexRemove.ContainsKey(Definition.Id))
                {
                    foreach (var item in data.Transaction.IndexRemove[Definition.Id])
                    {
                        if (data.Transaction.Rollback)
                        {
                            AddItem(item, data.Id, data.Transaction);
                        }
                        else
                        {
                            RemoveItem(item, data.Id, data.Transaction);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Builds an entry that pairs key with the data id, inserts it, and then counts it in
        /// Header.ItemsCount under the header lock.
        /// </summary>
        public void AddItem(byte[] key, int data, TransactionItem transaction)
        {
            IndexEntryBase indexEntry = new IndexEntryBase()
            {
                Key = key,
                DataPointer = new DataPointer()
                {
                    Id = data,
                }
            };
            IndexLeafNode leafNode;
            // During recovery an entry with the same key and data id may already exist, so
            // Contains looks for that exact pair and skips the insert when it finds it; when the
            // pair is absent, Contains returns the leaf the descent reached, the same one
            // FindLeafNode gives.
            if (transaction != null && transaction.Recovery)
            {
                int index;
                leafNode = Contains(indexEntry, out index, false);
                if (index > -1)
                {
                    return;
                }
            }
            else
            {
                leafNode = FindLeafNode(key);
            }
            AddEntry(leafNode, indexEntry, transaction);
            lock (HeaderLockObject)
            {
                Header.ItemsCount++;
            }
        }

        /// <summary>
        /// Inserts into a leaf under that leaf's lock. When AddKey reports no room, a new leaf is
        /// created to the right and linked into the neighbour chain, the entries are divided
        /// between the two leaves, and the separator is inserted into the parent, which may split
        /// in turn.
        /// </summary>
        public void AddEntry(IndexLeafNode node, IndexEntryBase entry, TransactionItem transaction)
        {
            lock (node)
            {
                if (node.AddKey(entry))
                {
                    AddChangeHistory(node, transaction);
                    return;
                }
                IndexLeafNode newNode = CreateNode<IndexLeafNode>(LeafNodeMaxSize, LeafNodeHeaderSize);
                // A leaf reached without a parent gets a new level-1 sparse parent, which becomes
                // the root when there is none yet, as when the index has been a single leaf.
                if (node.ParentNode == null)
                {
                    node.ParentNode = CreateNode<IndexSparseNode>(SparseNodeMaxSize, SparseNodeHeaderSize); ;
                    node.ParentNode.Level = 1;
                    if (RootNode == null)
                    {
                        RootNode = node.ParentNode;
                    }
                }
                newNode.LeftNode = node;
                // The right neighbour must be loaded before relinking so its left link can point
                // at the new leaf; when there is no neighbour, the new leaf becomes LastLeafNode
                // if node was the last.
                LoadRightNode(node);
                if (node.RightNode != null)
                {
                    newNode.RightNode = node.RightNode;
                    node.RightNode.LeftNode = newNode;
                }
                else if (LastLeafNode.Pointer == node.Pointer)
                {
                    LastLeafNode = newNode;
                }
                node.RightNode = newNode;
                // The new leaf shares node's parent; this must be set before the separator goes
                // up, because the sparse AddEntry is called on newNode.ParentNode.
                newNode.ParentNode = node.ParentNode;
                // SplitNode divides node's entries and the incoming entry between node and
                // newNode, and returns the separator entry that goes into the parent.
                IndexEntryBase pushedEntry = node.SplitNode(newNode, entry);
                AddEntry(newNode.ParentNode, pushedEntry, transaction);
                // The node, the new leaf and the right neighbour whose left link changed are each
                // written; the parent was written inside the recursive call.
                AddChangeHistory(node, transaction);
                AddChangeHistory(newNode, transaction);
                if (newNode.RightNode != null)
                {
                    AddChangeHistory(newNode.RightNode, transaction);
                }
            }
        }

        /// <summary>
        /// Uses the same split scheme for sparse nodes, without a sibling chain: when a parentless
        /// node overflows it gets a new parent one level up, which replaces it as root, so the tree
        /// grows only at the top.
        /// </summary>
        public void AddEntry(IndexSparseNode node, IndexEntryBase entry, TransactionItem transaction)
        {
            lock (node)
            {
                if (node.AddKey(entry))
                {
                    AddChangeHistory(node, transaction);
                    return;
                }

                if(node.ParentNode == null)
                {
                    if(node.Pointer != RootNode.Pointer)
                    {
                        // A parentless node other than the root is only logged; it still gets a
                        // new parent below.
                        Collection.StorageCollection.Manager.LogInfo($"Root:{RootNode.Pointer} , Sparse: {node.Pointer}");
                    }
                    node.ParentNode = CreateNode<IndexSparseNode>(SparseNodeMaxSize, SparseNodeHeaderSize);
                    node.ParentNode.Level = (short)(node.Level + 1);
                    if (RootNode.Pointer == node.Pointer)
                    {
                        RootNode = node.ParentNode;
                    }
                }

                // The sibling takes node's level and parent; the pushed separator recurses upward
                // and may split every ancestor up to a new root.
                IndexSparseNode newNode = CreateNode<IndexSparseNode>(SparseNodeMaxSize, SparseNodeHeaderSize);
                newNode.ParentNode = node.ParentNode;
                newNode.Level = node.Level;
                IndexEntryBase pushedEntry = node.SplitNode(newNode, entry);
                AddEntry(node.ParentNode, pushedEntry, transaction);
                AddChangeHistory(node, transaction);
                AddChangeHistory(newNode, transaction);
            }
        }

        /// <summary>
        /// Records a sparse node whose key at index was replaced or came down in a borrow. A key
        /// that no longer fits is taken out and inserted again, so the node splits as on an insert.
        /// </summary>
        void AddReplacedEntry(IndexSparseNode node, int index, TransactionItem transaction)
        {
            if (node.Size <= node.MaxSize)
            {
                AddChangeHistory(node, transaction);
                return;
            }
            IndexEntryBase entry = node.GetKeys()[index];
            node.RemoveEntry(index);
            AddEntry(node, entry, transaction);
        }

        /// <summary>
        /// Does nothing without a transaction, so non-transactional changes such as those from
        /// InsetItem are not passed to storage here. For a live node the header's cluster counts
        /// are refreshed first, and the node and header then go to storage together.
        /// </summary>
        public void AddChangeHistory(IndexNodeBase node, TransactionItem transaction)
        {
            if(transaction != null)
            {
                if (!node.Deleted)
                {
                    UpdateHeader();
                }
                Collection.StorageCollection.UpdateIndexNode(node, Header, transaction);
            }            
        }

        /// <summary>
        /// Removes the entry with this exact key and data id; if Contains does not find the pair,
        /// nothing changes and ItemsCount stays as it was.
        /// </summary>
        public void RemoveItem(byte[] key, int data, TransactionItem transaction)
        {
            IndexEntryBase indexEntry = new IndexEntryBase()
            {
                Key = key,
                DataPointer = new DataPointer()
                {
                    Id = data,
                }
            };
            int index;
            // Contains also restores the leaf's ParentNode, which RemoveEntry needs to reach
            // siblings and separators when the leaf was found by walking left.
            IndexLeafNode leafNode = Contains(indexEntry, out index);
            if (index == -1)
            {
                return;
            }
            if (!RemoveEntry(leafNode, indexEntry, index, transaction))
            {
                Collection.StorageCollection.Manager.LogInfo($"Remove leaf Node return false: {leafNode.Pointer.Position}");
            }
            lock (HeaderLockObject)
            {
                Header.ItemsCount--;
            }
            

        }
           
        /// <summary>
        /// Removes the entry at index from a leaf. When UnderFlow is true, the leaf first tries its
        /// right sibling, borrowing through Redistribute or merging the sibling in; it then tries
        /// its left sibling, merging into it or, failing that, removing in place and deleting
        /// itself if emptied. Otherwise the entry is simply removed. Locks are taken in the order
        /// node, sibling, parent, and each merge or deletion removes the separator from the parent
        /// recursively, which may rebalance further up.
        /// </summary>
        public bool RemoveEntry(IndexLeafNode node, IndexEntryBase entry, int index, TransactionItem transaction)
        {
            
            // A leaf without a parent is logged; both sibling paths need a parent, so only plain
            // removal can apply to it.
            if (node.ParentNode == null)
            {
                Collection.StorageCollection.Manager.LogInfo($"Remove Leaf Node Exception: {node.Pointer.Position}");
            }
            lock (node)
            {
                if (node.UnderFlow())
                {
                    LoadRightNode(node);
                    if (node.RightNode != null)
                    {
                        lock (node.RightNode)
                        {
                            if (node.ParentNode != null)
                            {
                                lock (node.ParentNode)
                                {
                                    // The separator index is found only when the parent holds the
                                    // separator between these two leaves; -1 skips rebalancing
                                    // with this sibling.
                                    int delimitingKeyIndex = node.ParentNode.GetDelimitingKeyIndex(node.Pointer, node.RightNode.Pointer);
                                    if (delimitingKeyIndex > -1)
                                    {
                                        // Redistribute receives the removal index and entry, so a
                                        // successful borrow also performs the removal; the
                                        // parent's separator changed, and AddReplacedEntry writes
                                        // the parent or splits it if the new separator no longer
                                        // fits.
                                        if (node.Redistribute(node.RightNode, delimitingKeyIndex, index, entry))
                                        {
                                            AddChangeHistory(node, transaction);
                                            AddChangeHistory(node.RightNode, transaction);
                                            AddReplacedEntry(node.ParentNode, delimitingKeyIndex, transaction);
                                            return true;
                                        }
                                        else if (node.Merge(node.RightNode, index, -1))
                                        {
                                            // After Merge folds the right sibling into node, with
                                            // index passed so the removed entry is dropped on the
                                            // way, a sibling now marked deleted that was
                                            // LastLeafNode hands that role to node.
                                            if (node.RightNode.Deleted && LastLeafNode.Pointer == node.RightNode.Pointer)
                                            {
                                                LastLeafNode = node;
                                            }
                                            // The deleted sibling's own right neighbour is loaded
                                            // so node can be linked past it and that neighbour's
                                            // left link pointed back at node.
                                            LoadRightNode(node.RightNode);
                                            AddChangeHistory(node.RightNode, transaction);
                                            node.RightNode = node.RightNode.RightNode;
                                            if (node.RightNode != null)
                                            {
                                                node.RightNode.LeftNode = node;
                                                AddChangeHistory(node.RightNode, transaction);
                                            }
                                            AddChangeHistory(node, transaction);
                                            return RemoveEntry(node.ParentNode, delimitingKeyIndex, transaction);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    LoadLeftNode(node);
                    if (node.LeftNode != null)
                    {
                        lock (node.LeftNode)
                        {
                            if (node.ParentNode != null)
                            {
                                lock (node.ParentNode)
                                {
                                    int delimitingKeyIndex = node.ParentNode.GetDelimitingKeyIndex(node.LeftNodePoiner, node.Pointer);
                                    if (delimitingKeyIndex > -1)
                                    {
                                        // Both leaves sit under the parent that holds their
                                        // separator, so the left leaf's ParentNode is set before
                                        // the left leaf is changed.
                                        node.LeftNode.ParentNode = node.ParentNode;
                                        // Merging node into its left sibling removes the entry
                                        // through the index passed for node; node is then unlinked
                                        // from the chain, and the separator between the two leaves
                                        // is removed from the parent.
                                        if (node.LeftNode.Merge(node, -1, index))
                                        {
                                            if (node.Deleted && LastLeafNode.Pointer == node.Pointer)
                                            {
                                                LastLeafNode = node.LeftNode;
                                            }
                                            node.LeftNode.RightNode = node.RightNode;
                                            if (node.RightNode != null)
                                            {
                                                node.RightNode.LeftNode = node.LeftNode;
                                                AddChangeHistory(node.RightNode, transaction);
                                            }
                                            AddChangeHistory(node, transaction);
                                            AddChangeHistory(node.LeftNode, transaction);
                                            return RemoveEntry(node.ParentNode, delimitingKeyIndex, transaction);
                                        }
                                        else
                                        {
                                            // When neither a borrow nor a merge is possible, the
                                            // entry is removed in place; a leaf left with no keys
                                            // is deleted, unlinked and its separator removed, and
                                            // LastLeafNode moves left if it pointed at this leaf.
                                            if (node.RemoveEntry(index, entry))
                                            {
                                                if (node.KeyCount == 0)
                                                {
                                                    node.Delete();
                                                    if (node.Deleted && LastLeafNode.Pointer == node.Pointer)
                                                    {
                                                        LastLeafNode = node.LeftNode;
                                                    }
                                                    node.LeftNode.RightNode = node.RightNode;
                                                    if (node.RightNode != null)
                                                    {
                                                        node.RightNode.LeftNode = node.LeftNode;
                                                        AddChangeHistory(node.RightNode, transaction);
                                                    }
                                                    AddChangeHistory(node.LeftNode, transaction);
                                                    AddChangeHistory(node, transaction);
                                                    return RemoveEntry(node.ParentNode, delimitingKeyIndex, transaction);
                                                }
                                                else
                                                {
                                                    AddChangeHistory(node, transaction);
                                                    return true;
                                                }

                                            }
                                            // false reports a removal that node.RemoveEntry
                                            // refused; RemoveItem only logs it.
                                            return false;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Plain removal, used when no rebalancing applied or none was possible.
                if (node.RemoveEntry(index, entry))
                {
                    AddChangeHistory(node, transaction);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Removes the key at index from a sparse node, rebalancing like the leaf version but
        /// finding siblings through the parent with GetRightNode and GetLeftNode. A borrow from the
        /// right yields a new separator for the parent; a merge consumes the separator, which is
        /// then removed from the parent recursively. A root left with no keys collapses onto its
        /// only child.
        /// </summary>
        public bool RemoveEntry(IndexSparseNode node, int index, TransactionItem transaction)
        {
            if (node.ParentNode == null)
            {
                Collection.StorageCollection.Manager.LogInfo($"Remove Leaf Node Exception: {node.Pointer.Position}");
            }
            if (node.UnderFlow())
            {
                if (node.ParentNode != null)
                {
                    lock (node.ParentNode)
                    {
                        int delimitingKeyIndex;
                        IndexSparseNode rightNode = GetRightNode(node, out delimitingKeyIndex);
                        if (rightNode != null && delimitingKeyIndex > -1)
                        {
                            lock (rightNode)
                            {
                                // Redistribute performs the removal at index while borrowing from
                                // rightNode, and returns the entry whose key replaces the parent's
                                // separator, or null when no borrow is possible.
                                IndexEntryBase redistributedEntry = node.Redistribute(rightNode, delimitingKeyIndex, index);
                                if (redistributedEntry != null)
                                {
                                    AddChangeHistory(rightNode, transaction);
                                    // ReplaceEntryKey reports whether the parent's separator
                                    // changed; only then does the parent need writing or
                                    // splitting.
                                    bool replaced = node.ParentNode.ReplaceEntryKey(delimitingKeyIndex, redistributedEntry);
                                    // A node that no longer fits the separator it took in splits as on
                                    // an insert. The key it pushes up writes or splits the parent,
                                    // replaced separator and all.
                                    if (node.Size > node.MaxSize)
                                    {
                                        AddReplacedEntry(node, node.KeyCount - 1, transaction);
                                    }
                                    else
                                    {
                                        AddChangeHistory(node, transaction);
                                        if (replaced)
                                        {
                                            AddReplacedEntry(node.ParentNode, delimitingKeyIndex, transaction);
                                        }
                                    }
                                    return true;
                                }
                                else if (node.Merge(rightNode, delimitingKeyIndex, index, -1))
                                {
                                    // A merge absorbs rightNode's keys and the separator at
                                    // delimitingKeyIndex, so that separator is then removed from
                                    // the parent recursively.
                                    AddChangeHistory(node, transaction);
                                    AddChangeHistory(rightNode, transaction);
                                    return RemoveEntry(node.ParentNode, delimitingKeyIndex, transaction);
                                }
                            }
                        }
                        IndexSparseNode leftNode = GetLeftNode(node, out delimitingKeyIndex);
                        if (leftNode != null && delimitingKeyIndex > -1)
                        {
                            // Siblings found through the parent share it, so leftNode's ParentNode
                            // is set before the merge.
                            leftNode.ParentNode = node.ParentNode;
                            lock (leftNode)
                            {
                                if (leftNode.Merge(node, delimitingKeyIndex, -1, index))
                                {
                                    AddChangeHistory(node, transaction);
                                    AddChangeHistory(leftNode, transaction);
                                    return RemoveEntry(node.ParentNode, delimitingKeyIndex, transaction);
                                }
                                else
                                {
                                    // Without a merge the key is removed in place, and a node left
                                    // empty is deleted and its separator removed from the parent.
                                    if (node.RemoveEntry(index, true))
                                    {
                                        if (node.KeyCount == 0)
                                        {
                                            node.Delete();
                                            AddChangeHistory(node, transaction);
                                            return RemoveEntry(node.ParentNode, delimitingKeyIndex, transaction);
                                        }
                                        else
                                        {
                                            AddChangeHistory(node, transaction);
                                            return true;
                                        }

                                    }
                                    return false;
                                }
                            }
                        }
                    }
                }
                // Underflow with no usable sibling falls through to plain removal below; only a
                // parentless node is logged.
                if (node.ParentNode == null)
                {
                    Collection.StorageCollection.Manager.LogInfo($"Remove Sparse Node Exception: {node.Pointer.Position}");
                }
            }


            // The only key's left child is what remains of the node once that key goes.
            NodePointer remaining = node.KeyCount == 1 ? node.GetKeys()[index].LeftPointer : null;
            if (node.RemoveEntry(index, true))
            {
                // A sparse node left with no keys is kept and only logged, unless it is the root:
                // then its remaining child becomes the root, or the index is a single leaf again.
                if (node.KeyCount == 0)
                {
                    Collection.StorageCollection.Manager.LogInfo($"Sparse Node Keycount 0 : {node.Pointer.Position}");
                    // Example: a root with one key and two children loses that key after a merge
                    // below; the left child, which absorbed the merge, becomes the new root.
                    if (remaining != null && node.Pointer == RootNode.Pointer)
                    {
                        IndexNodeBase child = GetNode(remaining);
                        node.Delete();
                        AddChangeHistory(node, transaction);
                        child.ParentNode = null;
                        // The header pointer is cleared directly, because assigning null to
                        // RootNode leaves it as it was.
                        if (child.IsLeaf)
                        {
                            RootNode = null;
                            Header.RootNodePointer = null;
                        }
                        else
                        {
                            // A sparse child becomes the root one level below the old root, which
                            // keeps MaxLevel in step.
                            child.Level = (short)(node.Level - 1);
                            RootNode = (IndexSparseNode)child;
                        }
                        AddChangeHistory(child, transaction);
                        return true;
                    }
                }
                AddChangeHistory(node, transaction);
                return true;
            }
            Collection.StorageCollection.Manager.LogInfo($"Remove Sparse Node return false: {node.Pointer.Position}");
            return false;
        }

        /// <summary>
        /// Resolves the right neighbour from its pointer only when no object is cached; a null
        /// pointer leaves RightNode null, which callers read as the end of the chain.
        /// </summary>
        void LoadRightNode(IndexLeafNode node)
        {
            if (node.RightNode == null)
            {
                if (node.RightNodePointer != null)
                {
                    node.RightNode = (IndexLeafNode)GetNode(node.RightNodePointer);
                }
            }
        }


        /// <summary>
        /// Mirror of LoadRightNode for the left neighbour, read through LeftNodePoiner.
        /// </summary>
        void LoadLeftNode(IndexLeafNode node)
        {
            if (node.LeftNode == null)
            {
                if (node.LeftNodePoiner != null)
                {
                    node.LeftNode = (IndexLeafNode)GetNode(node.LeftNodePoiner);
                }
            }
        }

        /// <summary>
        /// Finds the right sibling of a sparse node under the same parent, with the index of the
        /// separator between them; gives null and -1 when there is no parent or no right sibling
        /// there.
        /// </summary>
        IndexSparseNode GetRightNode(IndexSparseNode node, out int delimitingKeyIndex)
        {
            delimitingKeyIndex = -1;
            if (node.ParentNode != null)
            {
                NodePointer nodePointer = node.ParentNode.GetRightPointer(node.Pointer, out delimitingKeyIndex);
                if (nodePointer != null)
                {
                    return (IndexSparseNode)GetNode(nodePointer);
                }
            }
            return null;

        }

        /// <summary>
        /// Mirror of GetRightNode for the left sibling.
        /// </summary>
        IndexSparseNode GetLeftNode(IndexSparseNode node, out int delimitingKeyIndex)
        {
            delimitingKeyIndex = -1;
            if (node.ParentNode != null)
            {
                NodePointer nodePointer = node.ParentNode.GetLeftPointer(node.Pointer, out delimitingKeyIndex);
                if (nodePointer != null)
                {
                    return (IndexSparseNode)GetNode(nodePointer);
                }
                
            }
            return null;
        }

        /// <summary>
        /// Inserts every key built from the item's field values, with no transaction, so AddItem
        /// skips the recovery check, AddChangeHistory passes nothing to storage, and ItemsCount
        /// rises once per key. A field may supply several values, and keys are inserted only when
        /// CreateKeys returns true.
        /// </summary>
        public void InsetItem(DataItem data)
        {
            IndexSearchRequest indexSearch = new IndexSearchRequest()
            {
                FieldCount = Definition.Fields.Count
            };

            for (int i = 0; i < Definition.Fields.Count; i++)
            {
                List<byte[]> values = data.GetValue(Definition.Fields[i]);
                if (values != null)
                {
                    foreach (var value in values)
                    {
                        indexSearch.AddValue(i, value);
                    }
                }
            }
            // Each key is inserted under the item's id as its data pointer.
            if (indexSearch.CreateKeys())
            {
                foreach (var item in indexSearch.IndexKeys)
                {
                    AddItem(item.Key, data.Id, null);
                }
            }
        }

        /// <summary>
        /// Stages this item's key changes on its transaction instead of changing the tree;
        /// AddItem(DataItem) applies them later. Keys are built from the current values and, when
        /// the transaction carries ExJsonObject, from the GetExValue values too.
        /// </summary>
        public void ValidateItem(DataItem data)
        {
            if (Definition.ValidateItem(data))
            {
                IndexSearchRequest indexSearch = new IndexSearchRequest()
                {
                    FieldCount = Definition.Fields.Count
                };
                IndexSearchRequest exIndexSearch = null;
                // The second request exists only when the transaction carries ExJsonObject.
                if (data.Transaction != null && data.Transaction.ExJsonObject != null)
                {
                    exIndexSearch = new IndexSearchRequest()
                    {
                        FieldCount = Definition.Fields.Count
                    };
                }
                
                for (int i = 0; i < Definition.Fields.Count; i++)
                {
                    List<byte[]> values = data.GetValue(Definition.Fields[i]);
                    if (values != null)
                    {
                        foreach (var value in values)
                        {
                            indexSearch.AddValue(i, value);
                        }
                    }
                    if (exIndexSearch != null)
                    {
                        values = data.GetExValue(Definition.Fields[i]);
                        if (values != null)
                        {
                            foreach (var value in values)
                            {
                                exIndexSearch.AddValue(i, value);
                            }
                        }
                    }
                }
                indexSearch.CreateKeys();
                // For an update, CalculateSameKeys marks keys present in both versions, so
                // unchanged keys are neither staged for removal nor staged for insert.
                if (exIndexSearch != null && data.Transaction.Type == TransactionType.Update)
                {
                    if (exIndexSearch.CreateKeys())
                    {
                        indexSearch.CalculateSameKeys(exIndexSearch);
                    }
                }
                
                if (indexSearch.IndexKeys != null)
                {
                    foreach (IndexEntryBase item in indexSearch.IndexKeys)
                    {
                        // Inserts and updates stage each new key and check uniqueness against the
                        // stored tree; deletes stage every key of the item for removal.
                        if (data.Transaction.Type != TransactionType.Delete)
                        {
                            if (item.SameKeyCount == 0)
                            {
                                data.Transaction.AddInsert(item.Key, Definition.Id);
                                if (CheckUnique(item.Key))
                                {
                                    // CheckUnique returning true means the key is already stored
                                    // in a unique index.
                                    throw new Exception("Unique Constraint");
                                }
                            }
                        }
                        else
                        {
                            data.Transaction.AddRemoved(item.Key, Definition.Id);
                        }
                    }
                }
                // Keys from the GetExValue values that do not appear in the new version are staged
                // for removal.
                if (exIndexSearch != null && exIndexSearch.IndexKeys != null)
                {
                    foreach (IndexEntryBase item in exIndexSearch.IndexKeys)
                    {
                        if (item.SameKeyCount == 0)
                        {
                            data.Transaction.AddRemoved(item.Key, Definition.Id);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Must run before any member that reads Header. Without rebuild the stored header is read,
        /// and a new one is created when none exists; with rebuild, a header this instance already
        /// holds is kept, and a new one is created only when none is held.
        /// </summary>
        public void Load(bool rebuild= false)
        {
            if (!rebuild)
            {
                Header = Collection.StorageCollection.GetIndexHeader(Definition.Id);                
            }
            if (Header == null)
            {
                Header = Collection.StorageCollection.AddNewIndexHeader(Definition);
            }
            
        }

        /// <summary>
        /// Descends from the root to the leaf for key, setting ParentNode on each node it passes so
        /// later removal and rebalancing can climb back up. With no root the index is a single
        /// leaf: an empty index gets its first leaf created, and the single leaf, held as
        /// LastLeafNode, is returned. Returns null when a child pointer cannot be resolved.
        /// </summary>
        private IndexLeafNode FindLeafNode(byte[] key, bool startWith = false)
        {
            if (RootNode != null)
            {
                IndexSparseNode currentNode = RootNode;
                short level = RootNode.Level;
                while (currentNode != null)
                {
                    NodePointer nodePointer = null;
                    IndexEntryBase[] entries = currentNode.GetKeys();
                    for (int i = 0; i < entries.Length; i++)
                    {
                        int compare;
                        if (startWith)
                        {
                            compare = entries[i].StartWith(key);
                        }
                        else
                        {
                            compare = entries[i].Compare(key);
                        }

                        // A -1 comparison sends the search left of that separator. On equality a
                        // unique index goes right of it, while a non-unique index keeps scanning,
                        // so equal keys lead right of the last equal separator; the descent
                        // therefore ends on the rightmost leaf that may hold key, which is why
                        // searches walk leftward from there.
                        if (compare == -1)
                        {
                            nodePointer = entries[i].LeftPointer;
                            break;
                        }
                        else if (compare == 0 && Definition.IsUnique)
                        {
                            nodePointer = entries[i].RightPointer;
                            break;
                        }
                    }
                    if (nodePointer == null)
                    {

                        // A key past every separator follows the last child pointer.
                        nodePointer = entries[entries.Length - 1].RightPointer;
                    }
                    if (nodePointer != null)
                    {
                        IndexNodeBase node = GetNode(nodePointer);
                        
                        if(node == null)
                        {
                            Collection.StorageCollection.Manager.LogInfo($"Pointer Not Fount:{nodePointer.Position}, SparseNode Pointer {currentNode.Pointer.Position} Level {currentNode.Level}");
                            break;
                        }
                        // ParentNode is assigned on each step, so it reflects the path of the
                        // latest descent.
                        node.ParentNode = currentNode;
                        if (node.IsLeaf)
                        {
                            return (IndexLeafNode)node;
                        }
                        else
                        {

                            currentNode = (IndexSparseNode)node;
                            // Levels count down from the root's level, so each sparse node on the
                            // path gets its level from its depth; the count stops at 0.
                            if (level > 0)
                            {
                                level--;
                                currentNode.Level = level;
                            }
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }
            else
            {
                if(FirstLeafNode == null)
                {
                    FirstLeafNode = CreateNode<IndexLeafNode>(LeafNodeMaxSize, LeafNodeHeaderSize);
                    LastLeafNode = FirstLeafNode;
                }
                return LastLeafNode;
            }
            return null;
        }

        /// <summary>
        /// Variant of FindLeafNode meant to end on the leftmost leaf for a key in a non-unique
        /// index. On an equal separator it goes left and remembers the right child; at the leaf it
        /// takes that remembered child instead, unless the leaf's last entry equals key. A -1
        /// comparison on a later node clears the remembered choice.
        /// </summary>
        private IndexLeafNode FindFirstLeafNode(byte[] key, bool startWith = false)
        {
            if (RootNode != null)
            {
                IndexSparseNode currentNode = RootNode;
                bool first = false;
                NodePointer seccondNodePointer = null;
                IndexSparseNode seccondNode = null;
                while (currentNode != null)
                {
                    NodePointer nodePointer = null;
                    IndexEntryBase[] entries = currentNode.GetKeys();
                    for (int i = 0; i < entries.Length; i++)
                    {
                        int compare;
                        if (startWith)
                        {
                            compare = entries[i].StartWith(key);
                        }
                        else
                        {
                            compare = entries[i].Compare(key);
                        }

                        if (compare == -1)
                        {
                            seccondNodePointer = null;
                            seccondNode = null;
                            nodePointer = entries[i].LeftPointer;
                            break;
                        }
                        else if (compare == 0)
                        {
                            if (Definition.IsUnique)
                            {
                                nodePointer = entries[i].RightPointer;
                            }
                            else
                            {
                                if (!first)
                                {
                                    if (startWith)
                                    {
                                        nodePointer = entries[i].LeftPointer;
                                    }
                                    else
                                    {
                                        nodePointer = entries[i].LeftPointer;
                                        seccondNodePointer = entries[i].RightPointer;
                                        seccondNode = currentNode;
                                    }
                                }

                            }
                            break;
                        }
                    }
                    if (nodePointer == null)
                    {

                        nodePointer = entries[entries.Length - 1].RightPointer;
                    }
                    if (nodePointer != null)
                    {
                        IndexNodeBase node = GetNode(nodePointer);
                        if (node == null)
                        {
                            break;
                        }

                        node.ParentNode = currentNode;
                        if (node.IsLeaf)
                        {
                            if (seccondNodePointer != null)
                            {
                                IndexEntryBase lastEntry = node.GetLastEntry();
                                if (lastEntry.Compare(key) == 0)
                                {
                                    return (IndexLeafNode)node;
                                }
                                node = GetNode(seccondNodePointer);
                                if (node == null)
                                {
                                    break;
                                }
                                else
                                {
                                    node.ParentNode = seccondNode;
                                    if (node.IsLeaf)
                                    {
                                        return (IndexLeafNode)node;
                                    }
                                    else
                                    {
                                        currentNode = (IndexSparseNode)node;
                                    }
                                }
                            }
                            else
                            {
                                return (IndexLeafNode)node;
                            }

                        }
                        else
                        {
                            currentNode = (IndexSparseNode)node;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }
            else
            {
                if (FirstLeafNode == null)
                {
                    FirstLeafNode = CreateNode<IndexLeafNode>(LeafNodeMaxSize, LeafNodeHeaderSize);
                    LastLeafNode = FirstLeafNode;
                }
                return FirstLeafNode;
            }
            return null;
        }

        /// <summary>
        /// Finds the leaf and position of the entry that matches both key and data pointer. The
        /// scan starts on the leaf from FindLeafNode and walks left the same way SearchKey does,
        /// counting the leaves it passes in searchNodeCount. On a match, FindParentNode recomputes
        /// the leaf's ParentNode, because leaves reached through left links were never given a
        /// parent by the descent. Without a match, index stays -1 and the descent's leaf is
        /// returned.
        /// </summary>
        private IndexLeafNode Contains(IndexEntryBase entity, out int index, bool findParentNode = true)
        {
            IndexLeafNode startNode = FindLeafNode(entity.Key);
            IndexLeafNode endNode = startNode;
            bool stop = false;
            int searchNodeCount = 0;
            index = -1;
            while (true)
            {
                IndexEntryBase[] entries = startNode.GetKeys();
                if (entries == null)
                {
                    break;
                }
                for (int i = entries.Length - 1; i > -1; i--)
                {
                    int compare = entries[i].Compare(entity.Key);
                    if (compare > 0)
                    {
                        stop = true;
                        break;
                    }
                    else if (compare == 0)
                    {
                        if (entries[i].DataPointer.Match(entity.DataPointer))
                        {
                            index = i;
                            if (findParentNode)
                            {
                                startNode.ParentNode = FindParentNode(endNode, searchNodeCount, startNode.Pointer);
                            }
                            return startNode;
                        }
                    }
                }
                if (stop)
                {
                    break;
                }

                LoadLeftNode(startNode);

                if (startNode.LeftNode == null)
                {
                    break;
                }
                else
                {
                    startNode = startNode.LeftNode;
                    searchNodeCount++;
                }
            }
            return endNode;
        }

        /// <summary>
        /// Recovers the parent of a leaf that lies searchNodeCount leaves left of lastnode. In
        /// lastnode's parent, lastnode's child index is the number of siblings to its left; if that
        /// covers the count the parent is shared, and otherwise the count is reduced and the search
        /// moves to the left sparse neighbour, where all KeyCount + 1 children count. Example:
        /// lastnode at child 2 with a count of 5 falls short and leaves 3; a left neighbour with 4
        /// keys offers 5 children, so that neighbour is returned.
        /// </summary>
        private IndexSparseNode FindParentNode(IndexLeafNode lastnode, int searchNodeCount, NodePointer pointer)
        {
            IndexSparseNode currentNode = lastnode.ParentNode;
            while (currentNode != null)
            {
                int index;
                if (lastnode != null)
                {
                    index = currentNode.GetKeyIndex(lastnode.Pointer);
                    lastnode = null;
                }
                else
                {
                    index = currentNode.KeyCount + 1;
                }
                if (index == -1)
                {
                    break;
                }
                if (index >= searchNodeCount)
                {
                    searchNodeCount -= index;
                    // The pointer test only logs when the chosen parent does not list the leaf.
                    if (pointer != null)
                    {
                        int testindex = currentNode.GetKeyIndex(pointer);
                        if (testindex == -1)
                        {
                            Collection.StorageCollection.Manager.LogInfo($"searchnodeindex :{searchNodeCount}, index{testindex}, pointer {currentNode.Pointer.Position}");
                        }
                    }
                    return currentNode;
                }
                searchNodeCount -= index;
                currentNode = FindLeftNode(currentNode);
            }
            return null;
        }


        /// <summary>
        /// Gives rightNode its parent from leftnode's: the same parent, unless leftnode is that
        /// parent's last child, in which case it is the parent's right sparse neighbour. Returns
        /// leftnode's child index, or -1 when its parent does not list it.
        /// </summary>
        private int SetRightNodeParent(IndexLeafNode leftnode, IndexLeafNode rightNode)
        {
            int index = leftnode.ParentNode.GetKeyIndex(leftnode.Pointer);
            if (index > -1)
            {
                if (index < leftnode.ParentNode.KeyCount)
                {
                    rightNode.ParentNode = leftnode.ParentNode;
                }
                else
                {
                    rightNode.ParentNode = FindRightNode(leftnode.ParentNode);
                }
            }

            return index;
        }

        /// <summary>
        /// Finds the next sparse node to the right on the same level: the next child of node's
        /// parent or, when node is the parent's last child, the first child of the parent's own
        /// right neighbour, found recursively. Sets the result's ParentNode, and returns null at
        /// the right edge or when the parent does not list node.
        /// </summary>
        private IndexSparseNode FindRightNode(IndexSparseNode node)
        {
            IndexSparseNode nextNode = node.ParentNode;
            IndexSparseNode returnNode = null;
            if (nextNode != null)
            {
                int index = nextNode.GetKeyIndex(node.Pointer);
                if (index == -1)
                {
                    return null;
                }
                if (index < nextNode.KeyCount)
                {
                    returnNode = (IndexSparseNode)GetNode(nextNode.GetKeys()[index].RightPointer);
                }
                else if (index == nextNode.KeyCount)
                {
                    nextNode = FindRightNode(nextNode);
                    if (nextNode != null)
                    {
                        returnNode = (IndexSparseNode)GetNode(nextNode.GetKeys()[0].LeftPointer);
                    }
                }
            }
            if (returnNode != null)
            {
                returnNode.ParentNode = nextNode;
            }
            return returnNode;
        }

        /// <summary>
        /// Mirror of FindRightNode: child index - 1 of the parent, read as the left pointer of key
        /// index - 1, or else the last child of the parent's left neighbour.
        /// </summary>
        private IndexSparseNode FindLeftNode(IndexSparseNode node)
        {
            IndexSparseNode nextNode = node.ParentNode;
            IndexSparseNode returnNode = null;
            if (nextNode != null)
            {
                IndexEntryBase[] entries = nextNode.GetKeys();
                int index = nextNode.GetKeyIndex(node.Pointer);
                if (index == -1)
                {
                    return null;
                }
                if (index > 0)
                {
                    returnNode = (IndexSparseNode)GetNode(entries[index - 1].LeftPointer);
                }
                else
                {
                    nextNode = FindLeftNode(nextNode);
                    if (nextNode != null)
                    {
                        entries = nextNode.GetKeys();
                        returnNode = (IndexSparseNode)GetNode(entries[entries.Length - 1].RightPointer);
                    }
                }
            }
            if (returnNode != null)
            {
                returnNode.ParentNode = nextNode;
            }
            return returnNode;
        }

        /// <summary>
        /// Checks only the leaf the descent reaches, under that leaf's lock.
        /// </summary>
        public bool KeyContains(byte[] key)
        {
            IndexLeafNode node = FindLeafNode(key);
            if (node == null)
            {
                return false;
            }

            lock (node)
            {
                return node.KeyContains(key);
            }
        }

        /// <summary>
        /// Creates a node configured from the definition and the header, starting empty at its
        /// header size. Its pointer refers back to the object, so GetNode resolves it without the
        /// cache or storage. Positions are handed out under the header lock by advancing
        /// CurrentPosition by the node's MaxSize, and once the position reaches MaxFileSize it
        /// resets to 0 in the next cluster. Example: a MaxFileSize of 4096 and 512-byte nodes give
        /// positions 0 to 3584 in one cluster, and the ninth node starts at 0 in the next.
        /// </summary>
        public T CreateNode<T>(int maxSize, int headerSize) where T : IndexNodeBase
        {
            T node = Activator.CreateInstance<T>();
            node.IsUnique = Definition.IsUnique;
            node.FixKeySize = Definition.FixKeySize;
            node.MaxSize = maxSize;
            node.HeaderSize = headerSize;
            node.Size = headerSize;
            node.MinKeyCount = Header.NodeMinKeyCount;
            node.Pointer = new NodePointer()
            {
                Node = node
            };
            lock (HeaderLockObject)
            {
                node.Pointer.ClusterIdentity = Header.CurrentClusterIdentity;
                node.Pointer.Position = Header.CurrentPosition;
                Header.CurrentPosition += node.MaxSize;
                if (Header.CurrentPosition >= Header.MaxFileSize)
                {
                    Header.CurrentPosition = 0;
                    Header.CurrentClusterIdentity++;
                }
            }
            Nodes.AddNode(node);
            return node;
        }

        /// <summary>
        /// Cached nodes of one cluster, as held by the node cache.
        /// </summary>
        public IEnumerable<IndexNodeBase> GetNodes(short clusterIdentity)
        {
            return Nodes.GetNodes(clusterIdentity);
        }

        /// <summary>
        /// Resolution order: the object already on the pointer, then the node cache, then storage
        /// through LoadNode; a null pointer gives null.
        /// </summary>
        IndexNodeBase GetNode(NodePointer nodePointer)
        {
            if (nodePointer == null)
            {
                return null;
            }
            if(nodePointer.Node != null)
            {
                return nodePointer.Node;
            }
            if (Nodes != null)
            {
                IndexNodeBase node = Nodes.GetNode(nodePointer);
                if (node != null)
                {
                    return node;
                }
            }
            return LoadNode(nodePointer);
        }

        /// <summary>
        /// Reads a node from storage and accepts it only if it is present, not deleted and of
        /// non-zero size; its header size is then set by kind, and it is added to the cache.
        /// Anything else is logged and returns null, which descents treat as a missing child.
        /// </summary>
        public IndexNodeBase LoadNode(NodePointer nodePointer)
        {
            IndexNodeBase indexNode = Collection.StorageCollection.LoadNode(nodePointer, Header);
            if (indexNode != null && !indexNode.Deleted && indexNode.Size > 0)
            {
                

                if (indexNode.IsLeaf)
                {
                    indexNode.HeaderSize = LeafNodeHeaderSize;
                }
                else
                {
                    indexNode.HeaderSize = SparseNodeHeaderSize;
                }
                
                Nodes.AddNode(indexNode);
                
                return indexNode;
            }
            Collection.StorageCollection.Manager.LogInfo($"Definition: {Definition.Name} Deleted Node Position: {nodePointer.Position}");
            return null;
        }

        /// <summary>
        /// Rebuilds statistics by feeding every leaf, left to right, into statisticsCollection
        /// while checking the tree: the first and last leaves reached from the root must match the
        /// cached ones, each right link must point back, and ValidateNodes must accept each
        /// neighbour pair. Any failure marks the statistics invalid and skips Compress and
        /// Validate; a failed pair also stops the walk.
        /// </summary>
        public void UpdateStatistics(StatisticsCollection statisticsCollection)
        {
            IndexLeafNode currentNode = FirstLeafNode;
            statisticsCollection.IndexName = Definition.Name;
            statisticsCollection.Valid = true;
            IndexLeafNode firstNodebyRoot = FindFirsLeafNodeByRoot();
            IndexLeafNode lastNodebyRoot = FindLastLeafNodeByRoot();

            if (FirstLeafNode != null)
            {
                if (firstNodebyRoot == null || firstNodebyRoot.Pointer != FirstLeafNode.Pointer)
                {
                    statisticsCollection.Valid = false;
                }
            }
            
            if (LastLeafNode != null)
            {
                if (lastNodebyRoot == null || lastNodebyRoot.Pointer != LastLeafNode.Pointer)
                {
                    statisticsCollection.Valid = false;
                }
            }
            
            while (currentNode != null)
            {
                statisticsCollection.AddNode(currentNode);
                LoadRightNode(currentNode);
                if (currentNode.RightNode == null && currentNode.Pointer != lastNodebyRoot.Pointer)
                {
                    Collection.StorageCollection.Manager.LogInfo($"RightNode Not Found left node pointer: {currentNode.Pointer.Position} ");
                    statisticsCollection.Valid = false;
                }
                if (currentNode.RightNode != null && currentNode.RightNode.LeftNodePoiner != currentNode.Pointer)
                {
                    Collection.StorageCollection.Manager.LogInfo($"RightNode Node conflict!  pointer: {currentNode.Pointer.Position}, Rightnode: pointer: {currentNode.RightNode.LeftNodePoiner.Position}");
                    statisticsCollection.Valid = false;
                }
                if (!ValidateNodes(currentNode, currentNode.RightNode))
                {
                    Collection.StorageCollection.Manager.LogInfo($"LeafNode conflict left node pointer: {currentNode.Pointer.Position} ");
                    statisticsCollection.Valid = false;
                    break;
                }
                currentNode = currentNode.RightNode;
            }
            if (!statisticsCollection.Valid)
            {
                return;
            }
            // Compression uses the row count from the database configuration.
            statisticsCollection.Compress(Collection.Manager.DataBase.Configuration.StatisticsDefRowCount);
            statisticsCollection.Validate();
        }

        /// <summary>
        /// Checks one adjacent leaf pair and returns true when either is null. Both must have keys,
        /// and their parents must list them as consecutive children, or as the last child of one
        /// parent and the first of the next; without a parent there must be no root. Finally, the
        /// left leaf's last key must not sort after the right leaf's first.
        /// </summary>
        bool ValidateNodes(IndexLeafNode leftNode, IndexLeafNode rightNode)
        {
            if (leftNode != null && rightNode != null)
            {
                IndexEntryBase[] leftEntries = leftNode.GetKeys();
                IndexEntryBase[] rightEntries = rightNode.GetKeys();
                
                    

                if (leftEntries.Length == 0)
                    return false;
                if (rightEntries.Length == 0)
                    return false;
                if (leftNode.ParentNode != null)
                {
                    int leftIndex = SetRightNodeParent(leftNode, rightNode);
                    if (leftIndex == -1)
                    {
                        return false;
                    }
                    if (rightNode.ParentNode == null)
                    {
                        return false;
                    }
                    int rightIndex = rightNode.ParentNode.GetKeyIndex(rightNode.Pointer);
                    if (rightIndex == -1)
                    {
                        return false;
                    }
                    else
                    {
                        if (leftIndex + 1 != rightIndex)
                        {
                            if (leftIndex != leftNode.ParentNode.KeyCount || rightIndex != 0)
                            {
                                return false;
                            }
                            if (FindRightNode(leftNode.ParentNode).Pointer != rightNode.ParentNode.Pointer)
                            {
                                return false;
                            }
                        }
                    }
                }
                else
                {
                    if (RootNode != null)
                    {
                        return false;
                    }
                }

                if (rightEntries != null && leftEntries != null && leftEntries[leftEntries.Length - 1].Compare(rightEntries[0].Key) >= 0)
                {
                    return true;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Follows first child pointers from the root down to the leftmost leaf, setting parents on
        /// the way; with no root the result is FirstLeafNode, and it is null if a pointer cannot be
        /// resolved.
        /// </summary>
        IndexLeafNode FindFirsLeafNodeByRoot()
        {
            if (RootNode != null)
            {
                IndexSparseNode currentNode = RootNode;
                while (currentNode != null)
                {
                    IndexEntryBase[] entries = currentNode.GetKeys();
                    NodePointer nodePointer = entries[0].LeftPointer;
                    if (nodePointer == null)
                    {
                        break;
                    }
                    IndexNodeBase node = GetNode(nodePointer);
                    if (node == null)
                    {
                        break;
                    }
                    node.ParentNode = currentNode;
                    if (node.IsLeaf)
                    {
                        return (IndexLeafNode)node;
                    }
                    else
                    {
                        currentNode = (IndexSparseNode)node;
                    }
                }
            }
            else
            {
                return FirstLeafNode;
            }
            return null;
        }

        /// <summary>
        /// Mirror of FindFirsLeafNodeByRoot along last child pointers for the rightmost leaf, or
        /// LastLeafNode when there is no root.
        /// </summary>
        IndexLeafNode FindLastLeafNodeByRoot()
        {
            if (RootNode != null)
            {
                IndexSparseNode currentNode = RootNode;
                while (currentNode != null)
                {
                    IndexEntryBase[] entries = currentNode.GetKeys();
                    NodePointer nodePointer = entries[entries.Length - 1].RightPointer;
                    if (nodePointer == null)
                    {
                        break;
                    }
                    IndexNodeBase node = GetNode(nodePointer);
                    if (node == null)
                    {
                        break;
                    }
                    node.ParentNode = currentNode;
                    if (node.IsLeaf)
                    {
                        return (IndexLeafNode)node;
                    }
                    else
                    {
                        currentNode = (IndexSparseNode)node;
                    }
                }
            }
            else
            {
                return LastLeafNode;
            }
            return null;
        }
    }
}
