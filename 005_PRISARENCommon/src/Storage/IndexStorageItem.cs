/*
 * Represents the index file of one index definition in one cluster. The whole file is read once
 * through the storage manager into a memory stream, on the first call to GetSize, LoadAll or
 * GetNode, and then reused. Nodes are decoded from that stream: a fixed-size head picks the node
 * type and gives the node size, and a live node then loads the rest of its bytes. Node changes are
 * buffered through AddChangeHistory. GetChangeHistory returns them as a snapshot, and a later call
 * blocks until the collection's Clear has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using PRISAREN.Common.Framework;
using PRISAREN.Common.Cahcing;
using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Configuration;

namespace PRISAREN.Common.Storage
{
    public class IndexStorageItem
    {
        public IndexStorageItem(StorageCollection collection, IndexHeader header, short clusterId)
        {
            StorageCollection = collection;
            Header = header;
            ClusterIdentity = clusterId;
        }
        public StorageCollection StorageCollection { get; }
        public IndexHeader Header { get; }
        private DbFileInfo _file;
        [JsonIgnore]
        public DbFileInfo File
        {
            get
            {
                if (_file == null)
                    lock (this)
                        if (_file == null)
                        {

                            // Created lazily and kept, so the stream attached to it below is
                            // shared by all reads.
                            _file = new DbFileInfo()
                            {
                                FileType = DbConfiguration.IndexTypeName,
                                Directory = Header.Definition.Collection.BaseDirectory,
                                FileName = FileName,
                            };
                        }
                return _file;
            }
        }

        private IndexNodeHistoryCollection _changeHistory;
        /// <summary>
        /// Created lazily under _changeHistoryLock, so every caller shares the same collection.
        /// </summary>
        private IndexNodeHistoryCollection ChangeHistory
        {
            get
            {
                if (_changeHistory == null)
                    lock (_changeHistoryLock)
                        if (_changeHistory == null)
                        {
                            _changeHistory = new IndexNodeHistoryCollection();
                        }

                return _changeHistory;
            }
        }
        #region Properties
        /// <summary>
        /// Example: DefinitionId 7 and ClusterIdentity 2 give "7_2".
        /// </summary>
        public string FileName { get { return string.Format("{0}_{1}", Header.DefinitionId, ClusterIdentity); } }
        public short ClusterIdentity { get; set; }
        public int CurrentPosition { get; set; }
        public int NodeCount { get; set; }
        #endregion


        public long GetSize()
        {
            if (File.Stream == null)
            {
                File.Stream = StorageCollection.Manager.ReadStream(File.FullFileName, true);
                File.Exists = true;
            }
            // Returns 0 when the storage manager supplied no stream.
            if (File.Stream != null)
                return File.Stream.Length;
            return 0;
        }

        public List<IndexNodeBase> LoadAll()
        {
            if (File.Stream == null)
            {
                File.Stream = StorageCollection.Manager.ReadStream(File.FullFileName, true);
                File.Exists = true;
            }

            var list = new List<IndexNodeBase>();
            var pos = 0;
            // Reads nodes one after another, advancing by each node's MaxSize, so the nodes sit at
            // 0, 512, 1024 when MaxSize is 512. The walk stops at the end of the stream, at a null
            // node, or at the first node with Size <= 0. A deleted node with a positive size is
            // added with only its head data.
            while (File.Stream != null && pos < File.Stream.Length)
            {
                var node = LoadNode(File.Stream, new NodePointer() { Position = pos, ClusterIdentity = this.ClusterIdentity });
                if (node == null || node.Size <= 0)
                    break;
                list.Add(node);
                pos += node.MaxSize;
            }

            return list;
        }

        public IndexNodeBase GetNode(NodePointer nodePointer)
        {
            if (File.Stream == null)
            {
                File.Stream = StorageCollection.Manager.ReadStream(File.FullFileName, true);
                File.Exists = true;
            }
            try
            {
                // A read failure is logged and turns into null instead of an exception.
                return LoadNode(File.Stream, nodePointer);
            }
            catch (Exception ex)
            {
                StorageCollection.Manager.LogException(ex);
            }
            return null;
        }

        private IndexNodeBase LoadNode(MemoryStream stream, NodePointer nodePointer)
        {
            // Returns null only when the position is past the end of the stream.
            if (stream.Length < nodePointer.Position)
                return null;

            var headData = new byte[IndexNodeBase.DefinitionSize];
            stream.Position = nodePointer.Position;
            stream.Read(headData, 0, IndexNodeBase.DefinitionSize);
            // The head alone decides the node instance. A deleted or empty node is returned as it
            // is, with no pointer or key settings applied.
            var node = IndexNodeBase.GetInstance(headData);
            if (!node.Deleted && node.Size > 0)
            {
                nodePointer.Node = node;
                node.Pointer = nodePointer;
                // These settings come from the index header and definition, and are set before
                // node.Load reads the body.
                node.MinKeyCount = Header.NodeMinKeyCount;
                node.FixKeySize = Header.Definition.FixKeySize;
                node.IsUnique = Header.Definition.IsUnique;
                if (node.FixKeySize)
                    node.KeyLenght = Header.Definition.KeySize;
                // The body is the node size minus the head. Example: Size 300 with a 20-byte head
                // reads 280 bytes starting at Position + 20.
                var dataSize = node.Size - IndexNodeBase.DefinitionSize;
                var data = new byte[dataSize];
                stream.Position = nodePointer.Position + IndexNodeBase.DefinitionSize;
                stream.Read(data, 0, data.Length);
                node.Load(data, 0);
            }
            return node;
        }

        internal void AddChangeHistory(IndexNodeHistory history)
        {
            ChangeHistory.Add(history);
        }

        public IndexNodeHistoryCollection GetChangeHistory()
        {
            // Write moves pending changes into the ordered snapshot, blocking while an earlier
            // snapshot is still uncleared.
            ChangeHistory.Write();
            return ChangeHistory;
        }
        /// <summary>
        /// As a field initializer it is set at construction, before ChangeHistory can use it.
        /// </summary>
        private object _changeHistoryLock = new object();
    }    
}
