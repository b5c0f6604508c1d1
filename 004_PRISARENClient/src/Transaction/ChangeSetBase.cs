using PRISAREN.Client.Configuration;
using System.Collections.Generic;
using System.Linq;

namespace PRISAREN.Client.Transaction
{
    /// <summary>
    /// Pending changes of one collection, at most one per item id. An entry whose request was sent
    /// leaves EntiriesById, so a later change of the same item is tracked anew, and stays among
    /// the entries until the transaction ends, so it is still committed or rolled back.
    /// </summary>
    public abstract class ChangeSetBase
    {
        private readonly Dictionary<int, ChangeItem> _entiriesById = new Dictionary<int, ChangeItem>();
        private readonly List<ChangeItem> _executedItems = new List<ChangeItem>();
        private readonly HashSet<int> _loadedByParent = new HashSet<int>();

        public abstract DataSetConfiguration Configuration { get; }

        public Dictionary<int, ChangeItem> EntiriesById
        {
            get { return _entiriesById; }
        }

        /// <summary>
        /// Ids of items that were loaded as part of their parent record.
        /// </summary>
        public HashSet<int> LoadedByParent
        {
            get { return _loadedByParent; }
        }

        public void ItemExecuted(int itemId)
        {
            ChangeItem item;
            if (_entiriesById.TryGetValue(itemId, out item))
            {
                _entiriesById.Remove(itemId);
                _executedItems.Add(item);
            }
        }

        public void Clear()
        {
            _entiriesById.Clear();
            _executedItems.Clear();
        }

        public IEnumerable<ChangeItem> GetEntries()
        {
            return _executedItems.Concat(_entiriesById.Values).ToList();
        }
    }
}
