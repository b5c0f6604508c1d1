/*
 * Builds an in-memory list of every shelf cell of every stock scheme, one cell per column and row,
 * and indexes it by cell code and by scheme code for lookups and prefix search. The cells are
 * generated in the constructor and again by Refresh, both from DataSource.StockSchemes.
 * ContainsStock answers whether a scheme has stocked cells, optionally only beyond a given row or
 * column, using an index of stock items by cell code that it rebuilds on each call. The IList
 * members expose the cell list and throw on adding, inserting, removing, clearing and copying.
 */
using ERP.Model.Catalog;
using ERP.Model.Stock;
using ERP.Service.Framework;
using ERP.Service.Framework.Attributes;
using PRISAREN.Client.Cache;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ERP.Service.Stock
{
    public class ShelfCellCollection : IList
    {
        /// <summary>
        /// Loads all cells at once; DataSource must be non-null, as LoadItems reads its
        /// StockSchemes.
        /// </summary>
        public ShelfCellCollection(ERPDataSource dataSource)
        {
            this.DataSource = dataSource;

            LoadItems();
        }

        public ERPDataSource DataSource { get; }

        private List<ShelfCell> _items;
        private List<ShelfCell> Items { get { return _items; } }

        private Dictionary<string, ShelfCell> _itemsByCode;
        private Dictionary<string, ShelfCell> ItemsByCode { get { return _itemsByCode; } }

        private Dictionary<string, List<ShelfCell>> _itemsByScheme;
        private Dictionary<string, List<ShelfCell>> ItemsByScheme { get { return _itemsByScheme; } }

        /// <summary>
        /// Maps a cell code to the stock items with a positive amount stored there; null until
        /// first read and again after ContainsStock resets it.
        /// </summary>
        private Dictionary<string, List<StockItem>> _stockItemsByShelfCell;
        private Dictionary<string, List<StockItem>> StockItemsByShelfCell
        {
            get
            {
                // Built on first read after ContainsStock clears it, so each check sees the
                // stock as it is then.
                if (_stockItemsByShelfCell == null)
                {
                    _stockItemsByShelfCell = new Dictionary<string, List<StockItem>>();
                    var stockItems = DataSource.StockItems.GetItems();

                    foreach (var stockItem in stockItems)
                    {
                        // Stock without a shelf cell is ignored so it never counts as occupying a
                        // cell, and so is an emptied item, which stays on record.
                        if (String.IsNullOrEmpty(stockItem.ShelfCell) || stockItem.Amount <= 0)
                        {
                            continue;
                        }

                        if (!_stockItemsByShelfCell.ContainsKey(stockItem.ShelfCell))
                        {
                            _stockItemsByShelfCell.Add(stockItem.ShelfCell, new List<StockItem>());
                        }

                        _stockItemsByShelfCell[stockItem.ShelfCell].Add(stockItem);
                    }
                }

                return _stockItemsByShelfCell;
            }
        }

        /// <summary>
        /// Creates cells column by column: a scheme with 2 columns and 3 rows gives 6 cells, column
        /// 1 rows 1 to 3, then column 2. All three collections are replaced, so Refresh drops cells
        /// of removed schemes. If two cells share a Code, the later one wins in ItemsByCode while
        /// both stay in Items.
        /// </summary>
        private void LoadItems()
        {
            _items = new List<ShelfCell>();
            _itemsByCode = new Dictionary<string, ShelfCell>();
            _itemsByScheme = new Dictionary<string, List<ShelfCell>>();

            foreach (var stockScheme in this.DataSource.StockSchemes.GetItems())
            {
                for (int column = 1; column <= stockScheme.ColumnCount; column++)
                {
                    for (int row = 1; row <= stockScheme.RowCount; row++)
                    {
                        var item = new ShelfCell()
                        {
                            StockScheme = stockScheme,
                            Column = column,
                            Row = row
                        };

                        _items.Add(item);
                        _itemsByCode[item.Code] = item;

                        if (!_itemsByScheme.ContainsKey(stockScheme.Code))
                        {
                            _itemsByScheme.Add(stockScheme.Code, new List<ShelfCell>());
                        }

                        _itemsByScheme[stockScheme.Code].Add(item);
                    }
                }
            }
        }

        public void Refresh()
        {
            LoadItems();
        }

        public ShelfCell GetByCode(string code)
        {
            if (!String.IsNullOrEmpty(code) && ItemsByCode != null && ItemsByCode.ContainsKey(code))
            {
                return ItemsByCode[code];
            }

            return null;
        }

        /// <summary>
        /// Returns one entry per stock item in the same order; a stock item whose cell code is
        /// empty or unknown yields a null entry.
        /// </summary>
        public List<ShelfCell> GetItemsByStocks(List<StockItem> stocks)
        {
            var result = new List<ShelfCell>();

            foreach (StockItem stockItem in stocks)
            {
                ShelfCell shelfCell = GetByCode(stockItem.ShelfCell);

                result.Add(shelfCell);
            }

            return result;
        }

        /// <summary>
        /// Prefix match on either the cell code or the scheme name, case-sensitive under the
        /// current culture; an empty key matches every cell.
        /// </summary>
        public List<ShelfCell> SearchByKey(string key)
        {
            return Items.Where(i => i.Code.StartsWith(key) ||
                                    i.StockScheme.Name.StartsWith(key)).ToList();
        }

        /// <summary>
        /// Returns the stored list itself, so a caller changing it changes later lookups; an
        /// unknown code yields null.
        /// </summary>
        public List<ShelfCell> GetByScheme(string code)
        {
            if (ItemsByScheme != null && ItemsByScheme.ContainsKey(code))
            {
                return ItemsByScheme[code];
            }

            return null;

        }

        /// <summary>
        /// A cell counts only if it holds stock and lies past minRow or past minColumn; with both
        /// null any stocked cell counts. Example: minRow 2 with stock in row 3 returns true, stock
        /// only in rows 1 and 2 returns false. An unknown scheme returns false.
        /// </summary>
        public bool ContainsStock(StockScheme scheme, int? minRow, int? minColumn)
        {
            _stockItemsByShelfCell = null;
            var result = GetByScheme(scheme.Code);

            if(result != null)
            {
                foreach (var shelfCell in result)
                {
                    if (minRow != null && minRow < shelfCell.Row && StockItemsByShelfCell.ContainsKey(shelfCell.Code))
                    {
                        return true;
                    }

                    if (minColumn != null && minColumn < shelfCell.Column && StockItemsByShelfCell.ContainsKey(shelfCell.Code))
                    {
                        return true;
                    }

                    if (minRow == null && minColumn == null && StockItemsByShelfCell.ContainsKey(shelfCell.Code))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        #region IList Implementation
        public object this[int index] { get { return Items[index]; } set { Items[index] = (ShelfCell)value; } }
        public bool IsReadOnly => true;
        public bool IsFixedSize => true;
        public int Count => Items.Count;
        public object SyncRoot => this;
        public bool IsSynchronized => true;

        /// <summary>
        /// Members that would add or remove a cell throw NotSupportedException; the cell set
        /// changes only through Refresh.
        /// </summary>
        public int Add(object value)
        {
            throw new NotSupportedException();
        }

        public void Clear()
        {
            throw new NotSupportedException();
        }

        public bool Contains(object value)
        {
            return Items.Contains(value);
        }

        public void CopyTo(Array array, int index)
        {
            throw new NotSupportedException();
        }

        public IEnumerator GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        public int IndexOf(object value)
        {
            // The cast throws InvalidCastException for a value that is not a ShelfCell; null gives
            // -1.
            return Items.IndexOf((ShelfCell)value);
        }

        public void Insert(int index, object value)
        {
            throw new NotSupportedException();
        }

        public void Remove(object value)
        {
            throw new NotSupportedException();
        }

        public void RemoveAt(int index)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
