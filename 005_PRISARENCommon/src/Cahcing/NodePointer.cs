using Newtonsoft.Json;
using System;

namespace PRISAREN.Common.Cahcing
{
    /// <summary>
    /// Points to a node by cluster identity and position within that cluster.
    /// </summary>
    public class NodePointer
    {
        /// <summary>
        /// Gets or sets the cluster identity.
        /// </summary>
        /// <value>The cluster identity.</value>
        public short ClusterIdentity { get; set; }
        /// <summary>
        /// Gets or sets the position.
        /// </summary>
        /// <value>The position.</value>
        public int Position { get; set; }
        /// <summary>
        /// Gets or sets the node.
        /// </summary>
        /// <value>The node.</value>
        [JsonIgnore]
        public IndexNodeBase Node { get; set; }
        public override bool Equals(object obj)
        {
            // Equals and GetHashCode keep reference semantics, while == compares by value; the two
            // do not agree.
            return base.Equals(obj);
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        public static bool operator ==(NodePointer a, NodePointer b)
        {
            // Two nulls compare equal, and a null compared with a non-null pointer is unequal.
            return a?.ClusterIdentity == b?.ClusterIdentity && a?.Position == b?.Position;
        }
        public static bool operator !=(NodePointer a, NodePointer b)
        {
            return !(a?.ClusterIdentity == b?.ClusterIdentity && a?.Position == b?.Position);
        }
        /// <summary>
        /// The size
        /// </summary>
        public static int Size = 6;
    }
}
