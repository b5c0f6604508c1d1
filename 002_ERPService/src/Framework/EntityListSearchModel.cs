using System;
using System.Collections;
using System.Threading.Tasks;

namespace ERP.Service.Framework
{
    /// <summary>
    /// Feeds a search box: the items found for the search text by SearchFunction, and the chosen
    /// item handed to SelectedItemChanged. Each read of Items searches again, so the same barcode
    /// read twice is matched twice.
    /// </summary>
    public class EntityListSearchModel
    {
        private object _selectedItem;

        public Func<string, IList> SearchFunction { get; set; }

        public Action<object> SelectedItemChanged { get; set; }

        public string SearchText { get; set; }

        public IList Items
        {
            get
            {
                return SearchFunction(SearchText);
            }
        }

        public object SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                _selectedItem = value;
                SelectedItemChanged?.Invoke(value);
            }
        }

        public Task<IList> GetItemsAsync(string searchText)
        {
            return Task.Run(() => SearchFunction(searchText));
        }
    }
}
