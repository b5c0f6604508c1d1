/*
 * Contract for an index that maps keys to items, with add, remove, clear and key lookup.
 */
using PRISAREN.Client.Framework;

namespace PRISAREN.Client.Cache
{
    public interface IDataListUniqueIndex<T>
    {
        void ClearData();
        void AddItem(T item);
        bool RemoveItem(T item);
        T GetItem(object key);
        bool TryToGetItem(object key, out T item);
    }
}
