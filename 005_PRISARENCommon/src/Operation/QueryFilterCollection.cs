/*
 * Holds search elements keyed by string, together with the collection definition they belong to.
 * The item collection is created lazily with double-checked locking on this instance, so
 * concurrent first readers get the same collection.
 */
using PRISAREN.Common.Configuration;
using PRISAREN.Common.Framework;
using PRISAREN.Common.Operation.Parsing;

namespace PRISAREN.Common.Operation
{
    public class QueryFilterCollection
    {
        #region "Variables"
        IdentityCollection<string, SearchElement> _items;
        #endregion

        #region "Properties"
        public CollectionDefinition CollectionDefinition { get; set; }

        public IdentityCollection<string, SearchElement> Items
        {
            get
            {
                if(_items == null)
                {
                    lock (this)
                    {
                        if(_items == null)
                        {
                            _items = new IdentityCollection<string, SearchElement>();
                        }
                    }
                }

                return _items;
            }
        }

        #endregion
    }
}
