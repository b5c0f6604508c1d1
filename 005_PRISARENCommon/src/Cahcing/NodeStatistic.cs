namespace PRISAREN.Common.Cahcing
{
    /// <summary>
    /// Plain holder for a node's key range, counts and size.
    /// </summary>
    public class NodeStatistic
    {
        /// <summary>
        /// Gets or sets the minimum value.
        /// </summary>
        /// <value>The minimum value.</value>
        public byte[] MinValue { get; set; }
        /// <summary>
        /// Gets or sets the maximum value.
        /// </summary>
        /// <value>The maximum value.</value>
        public byte[] MaxValue { get; set; }
        /// <summary>
        /// Gets or sets the key count.
        /// </summary>
        /// <value>The key count.</value>
        public int KeyCount { get; set; }
        /// <summary>
        /// Gets or sets the data count.
        /// </summary>
        /// <value>The data count.</value>
        public int DataCount { get; set; }
        /// <summary>
        /// Gets or sets the size.
        /// </summary>
        /// <value>The size.</value>
        public int Size { get; set; }
    }
}
