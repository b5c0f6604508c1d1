using System;
using System.Collections;
using System.Threading.Tasks;

namespace ERP.Service.Framework
{
    /// <summary>
    /// Feeds a search box: the items found for the search text by SearchFunction, and the chosen
    /// item handed to SelectedItemChanged. The last search is kept so an unchanged text is not
    /// searched again.
    /// </summary>
    public class EntityListSearchModel
    {
        private SearchKeyValue _lastSearch;
        private object _selectedItem;

        public Func<string, IList> SearchFunction { get; set; }

        public Action<object> SelectedItemChanged { get; set; }

        public string SearchText { get; set; }

        public IList Items
        {
            get
            {
                if (_lastSearch == null || _lastSearch.Key != SearchText)
                {
                    _lastSearch = new SearchKeyValue { Key = SearchText, Result = SearchFunction(SearchText) };
                }
                return (IList)_lastSearch.Result;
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
