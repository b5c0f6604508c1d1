/*
 * Keeps per-product stock balances in step with sales, sales returns, purchases, purchase returns,
 * shelf transfers and inventory counts. Each public UpdateStock overload turns an order's lines
 * into StockTransaction rows through the private Add...Transaction helpers. Those helpers all end
 * in AddTransaction: a Sales-type row lowers the StockItem's Amount, every other type raises it,
 * and both the item and the row are written to DataSource. When a sale asks for more than the
 * product's items hold, an approved inventory check is built on the fly to book the shortage
 * first, so the sale can then draw the items down to zero. The lazily built collection services
 * sit on the same DataSource; ResetDataSource drops them and announces the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ERP.Model.Catalog;
using ERP.Model.Framework;
using ERP.Model.Purchasing;
using ERP.Model.Sales;
using ERP.Model.Stock;
using ERP.Service.Framework;
using ERP.Service.Sales;
using PRISAREN.Client.Cache;

namespace ERP.Service.Stock
{
    /// <summary>
    /// The stock methods below read and write DataSource.StockItems, Transactions and
    /// InventoryCheckList directly; none of them goes through the collection-service properties.
    /// </summary>
    public class StockService : ServiceBase
    {
        /// <summary>
        /// Backing fields for the lazily built collection services: null means not built yet, and
        /// ResetDataSource sets every one of them back to null.
        /// </summary>
        private StockItemCollectionService _stockItemCollection;
        private TransactionCollectionService _transactionCollection;
        private InventoryCheckCollectionService _inventoryCheckCollection;
        private StockSchemeCollectionService _stockSchemeCollection;
        private StockTransferCollectionService _stockTransferCollection;

        /// <summary>
        /// Built on first read: the instance comes from Client, is bound to the matching DataSource
        /// list and is given a fresh filter set, and later reads return that same instance until
        /// ResetDataSource runs. The other four properties follow the same pattern, except
        /// StockSchemeCollection, which gets no FilterContext.
        /// </summary>
        public StockItemCollectionService StockItemCollection
        {
            get
            {
                if (_stockItemCollection == null)
                {
                    _stockItemCollection = Client.GetService<StockItemCollectionService>();
                    _stockItemCollection.Dataset = DataSource.StockItems;
                    _stockItemCollection.FilterContext = new StockItemFilters();
                }
                return _stockItemCollection;
            }
        }

        public TransactionCollectionService TransactionCollection
        {
            get
            {
                if (_transactionCollection == null)
                {
                    _transactionCollection = Client.GetService<TransactionCollectionService>();
                    _transactionCollection.Dataset = DataSource.Transactions;
                    _transactionCollection.FilterContext = new TransactionFilters();
                }
                return _transactionCollection;
            }
        }

        public InventoryCheckCollectionService InventoryCheckCollection
        {
            get
            {
                if (_inventoryCheckCollection == null)
                {
                    _inventoryCheckCollection = Client.GetService<InventoryCheckCollectionService>();
                    _inventoryCheckCollection.Dataset = DataSource.InventoryCheckList;
                    _inventoryCheckCollection.FilterContext = new InventoryCheckFilters();
                }
                return _inventoryCheckCollection;
            }
        }

        public StockSchemeCollectionService StockSchemeCollection
        {
            get
            {
                if (_stockSchemeCollection == null)
                {
                    _stockSchemeCollection = Client.GetService<StockSchemeCollectionService>();
                    _stockSchemeCollection.Dataset = DataSource.StockSchemes;
                }
                return _stockSchemeCollection;
            }
        }

        public StockTransferCollectionService StockTransferCollection
        {
            get
            {
                if (_stockTransferCollection == null)
                {
                    _stockTransferCollection = Client.GetService<StockTransferCollectionService>();
                    _stockTransferCollection.Dataset = DataSource.StockTransfers;
                    _stockTransferCollection.FilterContext = new StockTransferFilters();
                }
                return _stockTransferCollection;
            }
        }

        /// <summary>
        /// After the base reset, clearing the cached services makes the next read of each property
        /// build a new one against the current DataSource. The five notifications tell bound
        /// listeners to read the properties again, which triggers that rebuild.
        /// </summary>
        public override void ResetDataSource()
        {
            base.ResetDataSource();
            _stockItemCollection = null;
            _stockTransferCollection = null;
            _transactionCollection = null;
            _inventoryCheckCollection = null;
            _stockSchemeCollection = null;

            OnPropertyChanged("StockItemCollection");
            OnPropertyChanged("TransactionCollection");
            OnPropertyChanged("InventoryCheckCollection");
            OnPropertyChanged("StockSchemeCollection");
            OnPropertyChanged("StockTransferCollection");
        }

        #region Stok Toplamları

        /// <summary>
        /// The properties are read in order and the check stops at the first enabled one, so
        /// reading this can build any collection service not yet created up to that point.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return StockItemCollection.Enabled || TransactionCollection.Enabled || InventoryCheckCollection.Enabled || StockSchemeCollection.Enabled ||
                       StockTransferCollection.Enabled;
            }
        }

        /// <summary>
        /// Totals Amount over every StockItem of the product, whatever its shelf, price or
        /// expiration date, including items at zero or below. A null product or a null result from
        /// the data source gives 0.
        /// </summary>
        public decimal GetStockAmount(Product product)
        {
            decimal amount = 0;
            if (product != null)
            {
                FilterContext filters = new FilterContext();
                filters.AddFilter(new EntityFilter<Product> {FieldName = "ProductId", Value = product, ValueProperty = "Id", FilterType = FilterType.Equal});
                DataList<StockItem> stockItems = DataSource.StockItems.GetItems(filters);
                if (stockItems != null)
                {
                    amount = stockItems.Sum(si => si.Amount);
                }
            }
            return amount;
        }

        /// <summary>
        /// Unlike GetStockAmount, this returns only items that hold a positive amount, and a null
        /// product gives null rather than an empty list.
        /// </summary>
        public async Task<DataList<StockItem>> GetStockItemsAsync(Product product)
        {
            if (product != null)
            {
                FilterContext filters = new FilterContext();
                filters.AddFilter(new EntityFilter<Product> { FieldName = "ProductId", Value = product, ValueProperty = "Id", FilterType = FilterType.Equal });
                filters.AddFilter(new DecimalFilter { FieldName = "Amount", FilterType = FilterType.Greater, Value = 0 });

                return await DataSource.StockItems.GetItemsAsync(filters);
            }
            return null;
        }

        /// <summary>
        /// Each optional argument narrows the sum only when it is given. With no date and an empty
        /// shelf the result equals GetStockAmount(product); with both, only the product's items on
        /// that shelf with that exact date are summed.
        /// </summary>
        public decimal GetStockAmount(Product product, DateTime? expirationDate, string shelfCell)
        {
            decimal amount = 0;
            if (product != null)
            {
                FilterContext filters = new FilterContext();
                filters.AddFilter(new EntityFilter<Product> {FieldName = "ProductId", Value = product, ValueProperty = "Id", FilterType = FilterType.Equal});
                if (expirationDate.HasValue)
                {
                    filters.AddFilter(new DateTimeFilter {FieldName = "ExpirationDate", Value = expirationDate, FilterType = FilterType.Equal});
                }

                if (!String.IsNullOrEmpty(shelfCell))
                {
                    filters.AddFilter(new TextFilter { FieldName = "ShelfCell", Value = shelfCell, FilterType = FilterType.Equal });
                }

                DataList<StockItem> stockItems = DataSource.StockItems.GetItems(filters);
                if (stockItems != null)
                {
                    amount = stockItems.Sum(si => si.Amount);
                }
            }
            return amount;
        }

        /// <summary>
        /// Uses the same optional filters as the GetStockAmount overload above, but never returns
        /// an empty list. When nothing matches, a new item for the given product, date and shelf is
        /// created, stored in DataSource.StockItems and returned as the only element.
        /// UpdateStock(InventoryCheck) calls this, so a counted product with no stock record gets
        /// one here.
        /// </summary>
        public DataList<StockItem> GetStockItems(Product product, DateTime? expirationDate, string shelfCell)
        {
            DataList<StockItem> stockItems = null;
            if (product != null)
            {
                FilterContext filters = new FilterContext();
                filters.AddFilter(new EntityFilter<Product> { FieldName = "ProductId", Value = product, ValueProperty = "Id", FilterType = FilterType.Equal });
                if (expirationDate.HasValue)
                {
                    filters.AddFilter(new DateTimeFilter { FieldName = "ExpirationDate", Value = expirationDate, FilterType = FilterType.Equal });
                }

                if (!String.IsNullOrEmpty(shelfCell))
                {
                    filters.AddFilter(new TextFilter { FieldName = "ShelfCell", Value = shelfCell, FilterType = FilterType.Equal });
                }

                stockItems = DataSource.StockItems.GetItems(filters);
            }
            // This check covers both a skipped lookup and a data source that returned nothing.
            if (stockItems == null)
            {
                stockItems = new DataList<StockItem>();
            }
            // The new item goes into both the returned list and the data source, so later
            // transactions on it update a stored item. Its Amount isn't set here.
            if (stockItems.Count == 0)
            {
                StockItem si = GetStockItem(product, expirationDate, shelfCell);
                stockItems.Add(si);
                DataSource.StockItems.Add(si);
            }
            return stockItems;
        }
        #endregion

        #region Transaction Yardımcıları
        /// <summary>
        /// Records goods leaving stock for a check order line; the Sales type makes AddTransaction
        /// subtract amount from the item. The net and total prices are copied from the line as they
        /// are, whatever share of the line this row carries.
        /// </summary>
        private StockTransaction AddSalesTransaction(StockItem item, decimal amount, DateTime transactionDate, CheckOrderItem orderItem)
        {
            return AddTransaction(
                new StockTransaction
                {
                    StockItem = item,
                    StockAmount = item.Amount,
                    Amount = amount,
                    TransactionDate = transactionDate,
                    SalesOrderItemId = orderItem.Id,
                    TransactionPrice = orderItem.NetPrice,
                    TotalPrice = orderItem.TotalPrice,
                    Type = TransactionType.Sales
                });
        }

        /// <summary>
        /// Same as the CheckOrderItem overload, for sales order lines; UpdateStock(SalesOrder)
        /// calls it once for each stock item a line draws from.
        /// </summary>
        private StockTransaction AddSalesTransaction(StockItem item, decimal amount, DateTime transactionDate, SalesOrderItem orderItem)
        {
            return AddTransaction(
                new StockTransaction
                {
                    StockItem = item,
                    StockAmount = item.Amount,
                    Amount = amount,
                    TransactionDate = transactionDate,
                    SalesOrderItemId = orderItem.Id,
                    TransactionPrice = orderItem.NetPrice,
                    TotalPrice = orderItem.TotalPrice,
                    Type = TransactionType.Sales
                });
        }

        /// <summary>
        /// A purchase return reuses TransactionType.Sales so that AddTransaction takes the amount
        /// out of the item, while PurchasingOrderItemId ties the movement to the purchase line.
        /// </summary>
        private StockTransaction AddPurchasingReturnTransaction(StockItem item, decimal amount, DateTime transactionDate, PurchasingOrderItem orderItem)
        {
            return AddTransaction(
                new StockTransaction
                {
                    StockItem = item,
                    StockAmount = item.Amount,
                    Amount = amount,
                    TransactionDate = transactionDate,
                    PurchasingOrderItemId = orderItem.Id,
                    TransactionPrice = orderItem.NetPrice,
                    TotalPrice = orderItem.TotalPrice,
                    Type = TransactionType.Sales
                });
        }

        /// <summary>
        /// Books received goods: the Purchasing type makes AddTransaction add amount to the item.
        /// Here the date is the last parameter, unlike in the other helpers.
        /// </summary>
        private StockTransaction AddPurchasingTransaction(StockItem item, decimal amount, PurchasingOrderItem orderItem, DateTime date)
        {
            return AddTransaction(
                new StockTransaction
                {
                    StockItem = item,
                    StockAmount = item.Amount,
                    Amount = amount,
                    PurchasingOrderItemId = orderItem.Id,
                    TransactionPrice = orderItem.NetPrice,
                    TotalPrice = orderItem.TotalPrice,
                    TransactionDate = date,
                    Type = TransactionType.Purchasing
                });
        }

        /// <summary>
        /// A sales return puts goods back, so it uses TransactionType.Purchasing to add to the
        /// item, and SalesOrderItemId holds the return line's id. UpdateStock(SalesCanceledOrder)
        /// later finds these rows by that id and counts their Purchasing type as amounts already
        /// returned.
        /// </summary>
        private StockTransaction AddSalesReturnTransaction(StockItem item, decimal amount, DateTime transactionDate, SalesOrderItem orderItem)
        {
            return AddTransaction(
                new StockTransaction
                {
                    StockItem = item,
                    StockAmount = item.Amount,
                    Amount = amount,
                    TransactionDate = transactionDate,
                    SalesOrderItemId = orderItem.Id,
                    TransactionPrice = orderItem.NetPrice,
                    TotalPrice = orderItem.TotalPrice,
                    Type = TransactionType.Purchasing
                });
        }

        /// <summary>
        /// Transfer rows carry no price. The caller picks the type, Purchasing for the target item
        /// and Sales for the source, and both rows of one entry share the entry's id.
        /// </summary>
        private StockTransaction AddStockTransferEntryTransaction(StockItem item, decimal amount, DateTime transactionDate, StockTransferEntry entry, TransactionType transactionType)
        {
            return AddTransaction(
                new StockTransaction
                {
                    StockItem = item,
                    StockAmount = item.Amount,
                    Amount = amount,
                    TransactionDate = transactionDate,
                    StockTransferEntryId = entry.Id,
                    Type = transactionType
                });
        }

        /// <summary>
        /// Every helper ends here. StockAmount was set in the caller's object initializer before
        /// this runs, so it holds the balance before the movement: an item at 10 hit by a Sales row
        /// of 3 is recorded with StockAmount 10 and left at 7. Any type other than Sales adds to
        /// the item.
        /// </summary>
        private StockTransaction AddTransaction(StockTransaction transaction)
        {
            if (transaction.Type == TransactionType.Sales)
            {
                transaction.StockItem.Amount -= transaction.Amount;
            }
            else
            {
                transaction.StockItem.Amount += transaction.Amount;
            }

            // The changed balance is written back to DataSource.StockItems, then the row is added
            // to DataSource.Transactions, and the same object is returned to the caller.
            DataSource.StockItems.Update(transaction.StockItem, false);
            DataSource.Transactions.Add(transaction);

            return transaction;
        }
        #endregion

        #region Check Yardımcıları
        /// <summary>
        /// Adds one line to an inventory check and books its difference at once. The line's Id is
        /// drawn from the InventoryCheckList sequence, so the transaction can refer to it through
        /// InventoryCheckItemId before the check itself is stored. ApproveDate must be set, which
        /// the GetInventoryCheck builders do. The line records product and expiration date but not
        /// the shelf.
        /// </summary>
        private void AddCheckItem(InventoryCheck inventoryCheck, StockItem item, decimal amount, decimal difference)
        {
            InventoryCheckItem checkItem = new InventoryCheckItem
            {
                Id = DataSource.InventoryCheckList.GetSequence(InventoryCheckService.ItemIdentity),
                Product = item.Product,
                ExpirationDate = item.ExpirationDate,
                Amount = amount,
                Difference = difference
            };

            inventoryCheck.Items.Add(checkItem);

            AddInventoryCheckTransaction(item, difference, checkItem.Id, inventoryCheck.ApproveDate.Value);
        }

        /// <summary>
        /// Turns a signed count difference into a movement. A positive difference becomes a
        /// Purchasing row of that size, and a negative one becomes a Sales row of its absolute
        /// value: -4 becomes Sales 4 and lowers the item by 4. A zero difference still records a
        /// Purchasing row of 0.
        /// </summary>
        private StockTransaction AddInventoryCheckTransaction(StockItem item, decimal difference, int inventoryCheckItemId, DateTime date)
        {
            TransactionType type = TransactionType.Purchasing;
            decimal amount = difference;
            if (difference < 0)
            {
                amount = amount * -1;
                type = TransactionType.Sales;
            }

            return AddTransaction(new StockTransaction
            {
                StockItem = item,
                StockAmount = item.Amount,
                Amount = amount,
                TransactionDate = date,
                Type = type,
                InventoryCheckItemId = inventoryCheckItemId
            });
        }

        /// <summary>
        /// Builds an unsaved StockItem priced at the product's purchasing price; every caller
        /// stores it in DataSource.StockItems itself. The product's Price is read, so the product
        /// must not be null.
        /// </summary>
        private StockItem GetStockItem(Product item, DateTime? expirationDate, string shelfCell)
        {
            return new StockItem
            {
                Product = item,
                ExpirationDate = expirationDate,
                Price = item.Price.PurchasingPrice,
                ShelfCell = shelfCell
            };
        }
        #endregion

        #region GetInventoryCheck Methods

        /// <summary>
        /// Builds an unsaved, already approved daily check whose start, end and approve dates are
        /// all the order date, so that AddCheckItem can use ApproveDate; the name includes the
        /// order number. UpdateStock(SalesOrder) creates it only when a line falls short and stores
        /// it after every line is done.
        /// </summary>
        public InventoryCheck GetInventoryCheck(SalesOrder salesOrder)
        {
            string name = String.Format("Sipariş No: {0}", salesOrder.OrderNo);
            return new InventoryCheck
            {
                Name = name,
                Items = new List<InventoryCheckItem>(),
                CheckType = InventoryCheckType.Daily,
                Status = InventoryCheckStatus.Approved,
                StartDate = salesOrder.Date,
                EndDate = salesOrder.Date,
                ApproveDate = salesOrder.Date
            };
        }

        /// <summary>
        /// Same shape for a cancelled purchase, named by its bill number.
        /// </summary>
        public InventoryCheck GetInventoryCheck(PurchasingCanceledOrder cancelOrder)
        {
            string name = String.Format("Satın Alma İptal Sipariş No: {0}", cancelOrder.BillNo);
            return new InventoryCheck
            {
                Name = name,
                Items = new List<InventoryCheckItem>(),
                CheckType = InventoryCheckType.Daily,
                Status = InventoryCheckStatus.Approved,
                StartDate = cancelOrder.Date,
                EndDate = cancelOrder.Date,
                ApproveDate = cancelOrder.Date
            };
        }

        /// <summary>
        /// Same shape for a check order; UpdateStock(CheckOrder) uses it the way the sales order
        /// overload is used.
        /// </summary>
        public InventoryCheck GetInventoryCheck(CheckOrder checkOrder)
        {
            string name = String.Format("Sipariş No: {0}", checkOrder.OrderNo);
            return new InventoryCheck
            {
                Name = name,
                Items = new List<InventoryCheckItem>(),
                CheckType = InventoryCheckType.Daily,
                Status = InventoryCheckStatus.Approved,
                StartDate = checkOrder.Date,
                EndDate = checkOrder.Date,
                ApproveDate = checkOrder.Date
            };
        }
        #endregion

        #region Stok update işlemleri

        /// <summary>
        /// Processes a sales return. Each return line is first matched against the sale rows of the
        /// original line that OrderItemId names, putting goods back into the same stock items they
        /// left. Only what those rows cannot take is booked on a stock item found by product and
        /// shelf, or on a new one. Earlier returns with this order's BillNo are counted first, so
        /// the same sold quantity is not put back twice.
        /// </summary>
        public void UpdateStock(SalesCanceledOrder order)
        {
            if (order != null && order.OrderItems != null)
            {
                // Both filter sets are built once and reused; each lookup below overwrites their
                // values before calling GetItems.
                FilterContext filters = new FilterContext();
                filters.AddFilter(new IntFilter {FieldName = "SalesOrderItemId", FilterType = FilterType.Equal});

                FilterContext spFilters = new FilterContext();
                spFilters.AddFilter(new EntityFilter<Product> {FieldName = "ProductId", ValueProperty = "Id", FilterType = FilterType.Equal});
                spFilters.AddFilter(new TextFilter {FieldName = "ShelfCell", FilterType = FilterType.Equal});

                // Maps an original sale line id to a second map, from stock item id to the amount
                // that other returns with the same bill number already put back into that item.
                var outTransactions = new Dictionary<int, Dictionary<int, decimal>>();

                // Without a bill number no earlier returns are looked up, so every sale row counts
                // in full below.
                if (!string.IsNullOrEmpty(order.BillNo))
                {
                    var preFilters = new FilterContext();
                    preFilters.AddFilter(new TextFilter {FieldName = "BillNo", FilterType = FilterType.Equal, Value = order.BillNo});

                    var preOrders = DataSource.SalesReturnOrders.GetItems(preFilters);
                    if (preOrders?.Count > 0)
                    {
                        foreach (var preOrder in preOrders)
                        {
                            // The order being processed is left out, so only other returns reduce
                            // what can be put back.
                            if (preOrder.Id != order.Id)
                            {
                                foreach (var preItem in preOrder.OrderItems)
                                {
                                    // Return rows carry the return line's own Id in
                                    // SalesOrderItemId, so the lookup uses preItem.Id, while the
                                    // totals are filed under OrderItemId, the sale line being
                                    // returned.
                                    if (preItem.OrderItemId != null && preItem.Amount > 0)
                                    {
                                        ((IntFilter) filters[0]).Value = preItem.Id;
                                        var preTransactions = DataSource.Transactions.GetItems(filters);
                                        if (preTransactions?.Count > 0)
                                        {
                                            Dictionary<int, decimal> outTransaction;
                                            if (!outTransactions.TryGetValue(preItem.OrderItemId.Value, out outTransaction))
                                            {
                                                outTransaction = new Dictionary<int, decimal>();
                                                outTransactions.Add(preItem.OrderItemId.Value, outTransaction);
                                            }
                                            foreach (var transaction in preTransactions)
                                            {
                                                // Only Purchasing rows are counted, the type
                                                // AddSalesReturnTransaction gives a return, and
                                                // amounts for the same stock item are added
                                                // together.
                                                if (transaction.Type == TransactionType.Purchasing)
                                                {
                                                    if (outTransaction.ContainsKey(transaction.StockItemId))
                                                    {
                                                        outTransaction[transaction.StockItemId] += transaction.Amount;
                                                    }
                                                    else
                                                    {
                                                        outTransaction[transaction.StockItemId] = transaction.Amount;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }


                foreach (SalesOrderItem orderItem in order.OrderItems)
                {
                    if (orderItem != null && orderItem.Amount > 0)
                    {
                        decimal amount = orderItem.Amount;

                        // transactions stays null for a line with no OrderItemId, which sends the
                        // whole amount to the fallback below.
                        DataList<StockTransaction> transactions = null;
                        if (orderItem.OrderItemId != null)
                        {
                            ((IntFilter) filters[0]).Value = orderItem.OrderItemId.Value;
                            transactions = DataSource.Transactions.GetItems(filters);
                        }

                        if (transactions?.Count > 0)
                        {
                            // Reaching here means OrderItemId was set, since transactions is
                            // loaded only then, so Value has a value. outTransaction stays null
                            // when no earlier return touched that sale line.
                            outTransactions.TryGetValue(orderItem.OrderItemId.Value, out var outTransaction);
                            
                            foreach (StockTransaction transaction in transactions)
                            {
                                if (transaction.Type == TransactionType.Sales)
                                {
                                    var outAmount = transaction.Amount;
                                    // Example: the sale took 5 from item A and 3 from item B, and
                                    // an earlier return put 2 back into A. Returning 5 now offers
                                    // A 5 - 2 = 3, so 3 go back to A and 2 remain. B offers 3,
                                    // which covers the 2, so 2 go back to B and the loop stops.
                                    if (outTransaction != null && outTransaction.TryGetValue(transaction.StockItemId, out var preOutAmount))
                                    {
                                        outAmount -= preOutAmount;
                                    }
                                    // Nothing is left of this sale to put back.
                                    if (outAmount <= 0)
                                    {
                                        continue;
                                    }

                                    // When this item's unreturned part covers what is left, all of
                                    // it goes back here and the line is done.
                                    if (outAmount >= amount)
                                    {
                                        AddSalesReturnTransaction(transaction.StockItem, amount, order.Date, orderItem);
                                        amount = 0;
                                        break;
                                    }
                                    // Otherwise the item takes back all it may, and the rest moves
                                    // on to the next sale row.
                                    AddSalesReturnTransaction(transaction.StockItem, outAmount, order.Date, orderItem);
                                    amount -= outAmount;
                                }
                            }
                        }

                        // Anything left over lands on the first stock item with the line's product
                        // and shelf. That happens when the line names no original sale, when it
                        // has no sale rows, or when the sale rows are used up.
                        if (amount > 0)
                        {
                            ((EntityFilter<Product>) spFilters[0]).Value = orderItem.Product;
                            ((TextFilter) spFilters[1]).Value = orderItem.ShelfCell;

                            DataList<StockItem> stockItems = DataSource.StockItems.GetItems(spFilters);
                            StockItem item = stockItems?.FirstOrDefault();

                            // With no such item, a new one is made from the line's product, price
                            // and shelf, with no expiration date, and stored before the
                            // transaction updates it.
                            if (item == null)
                            {
                                item = new StockItem
                                {
                                    Product = orderItem.Product,
                                    Price = orderItem.Price,
                                    ShelfCell = orderItem.ShelfCell
                                };
                                DataSource.StockItems.Add(item);
                            }

                            AddSalesReturnTransaction(item, amount, order.Date, orderItem);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves goods to a new shelf, and possibly to another product, unpacking them on the way.
        /// Each entry takes Amount from its source stock item and adds Amount * PackageCount to a
        /// target item whose price is the source price divided by PackageCount. Entries without a
        /// positive amount or a target shelf are skipped. CompletedDate must be set, and
        /// PackageCount must not be zero, since decimal division by zero throws.
        /// </summary>
        public void UpdateStock(StockTransfer order)
        {
            if (order != null && order.Entries != null)
            {
                FilterContext filters = new FilterContext();
                filters.AddFilter(new IntFilter {FieldName = "ProductId", FilterType = FilterType.Equal});
                filters.AddFilter(new DecimalFilter {FieldName = "Price", FilterType = FilterType.Equal});
                filters.AddFilter(new DateTimeFilter {FieldName = "ExpirationDate", FilterType = FilterType.Equal});
                filters.AddFilter(new TextFilter { FieldName = "ShelfCell", FilterType = FilterType.Equal});
                
                foreach (var entry in order.Entries)
                {
                    if (entry != null && entry.Amount > 0 && !string.IsNullOrEmpty(entry.NewShelfCell))
                    {
                        ((IntFilter) filters[0]).Value = entry.NewProductId;
                        ((TextFilter) filters[3]).Value = entry.NewShelfCell;

                        // The target is found by the unit price it is created with.
                        decimal unitPrice = entry.StockItem.Price / entry.PackageCount;
                        ((DecimalFilter)filters[1]).Value = unitPrice;
                        ((DateTimeFilter)filters[2]).Value = entry.StockItem.ExpirationDate;

                        // Targets are matched on product, unit price, expiration date and the new
                        // shelf, so a transfer joins an existing item only when all four agree;
                        // the first match is used.
                        DataList<StockItem> stockItems = DataSource.StockItems.GetItems(filters);
                        StockItem item = stockItems?.FirstOrDefault();

                        // A missing target is created with the product fetched by NewProductId and
                        // the source's expiration date, and is stored before it is updated.
                        if (item == null)
                        {
                            item = new StockItem
                            {
                                Product = (Product)DataSource.Products.GetItemById(entry.NewProductId),
                                ExpirationDate = entry.StockItem.ExpirationDate,
                                ShelfCell = entry.NewShelfCell,
                                Price = unitPrice
                            };
                            DataSource.StockItems.Add(item);
                        }

                        // Example: 2 packs from a source item priced 24 with PackageCount 12 look
                        // for a target priced 2; the target gains 24 units and the source loses 2.
                        decimal amount = entry.Amount * entry.PackageCount;
                        AddStockTransferEntryTransaction(item, amount, order.CompletedDate.Value, entry, TransactionType.Purchasing);

                        // The source is lowered by entry.Amount without the package multiplier,
                        // after the target has been raised; both rows point at the same entry.
                        AddStockTransferEntryTransaction(entry.StockItem, entry.Amount, order.CompletedDate.Value, entry, TransactionType.Sales);
                    }
                }
            }
        }

        /// <summary>
        /// Books received goods. Each non-null line goes to the stock item matching its product,
        /// price, expiration date and shelf exactly, and one is created if none matches, so the
        /// same product bought at another price or date gets its own item. Lines are not filtered
        /// by amount, so a zero line still finds or creates an item and records a movement of 0.
        /// </summary>
        public void UpdateStock(PurchasingOrder order)
        {
            if (order != null && order.OrderItems != null)
            {
                FilterContext filters = new FilterContext();
                filters.AddFilter(new EntityFilter<Product> {FieldName = "ProductId", ValueProperty = "Id", FilterType = FilterType.Equal});
                filters.AddFilter(new DecimalFilter {FieldName = "Price", FilterType = FilterType.Equal});
                filters.AddFilter(new DateTimeFilter {FieldName = "ExpirationDate", FilterType = FilterType.Equal});
                filters.AddFilter(new TextFilter {FieldName = "ShelfCell", FilterType = FilterType.Equal});

                for (int i = 0; i < order.OrderItems.Count; i++)
                {
                    PurchasingOrderItem orderItem = order.OrderItems[i];

                    if (orderItem != null)
                    {
                        ((EntityFilter<Product>) filters[0]).Value = orderItem.Product;
                        ((DecimalFilter) filters[1]).Value = orderItem.Price;
                        ((DateTimeFilter) filters[2]).Value = orderItem.ExpirationDate;
                        ((TextFilter) filters[3]).Value = orderItem.ShelfCell;

                        DataList<StockItem> stockItems = DataSource.StockItems.GetItems(filters);
                        StockItem item = stockItems?.FirstOrDefault();

                        if (item == null)
                        {
                            item = new StockItem
                            {
                                Product = orderItem.Product,
                                Price = orderItem.Price,
                                ExpirationDate = orderItem.ExpirationDate,
                                ShelfCell = orderItem.ShelfCell
                            };
                            DataSource.StockItems.Add(item);
                        }

                        AddPurchasingTransaction(item, orderItem.Amount, orderItem, order.Date);
                    }
                }
            }
        }

        /// <summary>
        /// Takes the returned quantity of each line out of the product's stock items with the
        /// line's expiration date, on any shelf and at any price, in the order GetItems returns
        /// them. Whatever those items cannot cover is not booked anywhere.
        /// </summary>
        public void UpdateStock(PurchasingCanceledOrder cancelledOrder)
        {
            if (cancelledOrder != null && cancelledOrder.OrderItems != null)
            {
                FilterContext filters = new FilterContext();
                filters.AddFilter(new EntityFilter<Product> {FieldName = "ProductId", ValueProperty = "Id", FilterType = FilterType.Equal});

                filters.AddFilter(new DateTimeFilter {FieldName = "ExpirationDate", FilterType = FilterType.Equal});

                for (int i = 0; i < cancelledOrder.OrderItems.Count; i++)
                {
                    PurchasingOrderItem orderItem = cancelledOrder.OrderItems[i];

                    if (orderItem.Product != null && orderItem.Amount > 0)
                    {
                        ((EntityFilter<Product>) filters[0]).Value = orderItem.Product; 
                        ((DateTimeFilter) filters[1]).Value = orderItem.ExpirationDate;

                        DataList<StockItem> stockItems = DataSource.StockItems.GetItems(filters);
                        decimal amount = orderItem.Amount;
                        // Example: returning 7 against items holding 3, 0 and 10 takes all 3 from
                        // the first (4 left), passes the empty one because 4 remain, then takes 4
                        // from the third, leaving it at 6, and stops.
                        foreach (StockItem item in stockItems)
                        {
                            if (item.Amount > amount)
                            {
                                AddPurchasingReturnTransaction(item, amount, cancelledOrder.Date, orderItem);
                                amount = 0;
                                break;
                            }

                            if (item.Amount > 0)
                            {
                                // amount is lowered before the call because the call sets
                                // item.Amount to 0. The argument item.Amount is read before the
                                // call runs, so the item's full balance is returned.
                                amount -= item.Amount;
                                AddPurchasingReturnTransaction(item, item.Amount, cancelledOrder.Date, orderItem);
                                continue;
                            }

                            // Reached only for an item at zero or below; such items are passed
                            // over unless nothing remains to return.
                            if (amount == 0)
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sells each line out of all the product's stock items, whatever their shelf or date, in
        /// the order GetItems returns them. When they hold less than the line asks for, the
        /// shortage is first booked as an inventory-check surplus on the first item, and the sale
        /// then draws items only down to zero. All short lines of the order share one check, which
        /// is stored at the end.
        /// </summary>
        public void UpdateStock(SalesOrder salesOrder)
        {
            if (salesOrder != null && salesOrder.OrderItems != null)
            {
                // Created at most once per order, on the first short line, and stored only if some
                // line needed it.
                InventoryCheck inventoryCheck = null;
                for (int i = 0; i < salesOrder.OrderItems.Count; i++)
                {
                    SalesOrderItem orderItem = salesOrder.OrderItems[i];

                    if (orderItem.Product != null && orderItem.Amount > 0)
                    {
                        FilterContext filters = new FilterContext();
                        filters.AddFilter(new EntityFilter<Product> {FieldName = "ProductId", Value = orderItem.Product, ValueProperty = "Id", FilterType = FilterType.Equal});
                        DataList<StockItem> stockItems = DataSource.StockItems.GetItems(filters);

                        decimal amount = orderItem.Amount;
                        // The total includes items at zero or below, so a negative item lowers
                        // what counts as available.
                        decimal totalAmount = stockItems.Sum(s => s.Amount);

                        if (totalAmount < amount)
                        {
                            if (inventoryCheck == null)
                            {
                                inventoryCheck = GetInventoryCheck(salesOrder);
                            }
                            // The first item absorbs the whole shortage. If the product has no
                            // item yet, a fresh one with no date or shelf is stored and added to
                            // the list so the loop below can draw from it.
                            StockItem item = stockItems.FirstOrDefault();
                            if (item == null)
                            {
                                item = GetStockItem(orderItem.Product, default(DateTime?), null);
                                DataSource.StockItems.Add(item);
                                stockItems.Add(item);
                            }
                            // Example: a sale of 10 against items A = 3 and B = 2 (total 5) is
                            // short by 5. The check line records A's counted amount as 3 + 10 - 5
                            // = 8 with difference 5, which raises A to 8; the loop below then
                            // takes 8 from A and 2 from B, leaving both at 0.
                            AddCheckItem(inventoryCheck, item, item.Amount + amount - totalAmount, amount - totalAmount);
                        }

                        // Draws the line's amount from the items in order, taking each one whole
                        // until an item holds more than what remains. The middle branch lowers
                        // amount before the call that empties the item, for the same reason as in
                        // the purchase return overload.
                        foreach (StockItem item in stockItems)
                        {
                            if (item.Amount > amount)
                            {
                                AddSalesTransaction(item, amount, salesOrder.Date, orderItem);
                                amount = 0;
                                break;
                            }

                            if (item.Amount > 0)
                            {
                                amount -= item.Amount;
                                AddSalesTransaction(item, item.Amount, salesOrder.Date, orderItem);
                                continue;
                            }

                            if (amount == 0)
                            {
                                break;
                            }
                        }
                    }
                }

                // The check is stored only after its lines and transactions were booked; its line
                // ids were already drawn from the sequence.
                if (inventoryCheck != null)
                {
                    DataSource.InventoryCheckList.Add(inventoryCheck);
                }
            }
        }

        /// <summary>
        /// Same flow as UpdateStock(SalesOrder), for check order lines: the line's MenuItem is
        /// looked up as the product, and any shortage is booked on a check named after the check
        /// order.
        /// </summary>
        public void UpdateStock(CheckOrder checkorder)
        {
            if (checkorder != null && checkorder.OrderItems != null)
            {
                InventoryCheck inventoryCheck = null;
                for (int i = 0; i < checkorder.OrderItems.Count; i++)
                {
                    CheckOrderItem orderItem = checkorder.OrderItems[i];
                    // Lines without a menu item or a positive amount, and cancelled lines, are ignored.
                    if (orderItem.MenuItem != null && orderItem.Amount > 0 && orderItem.Status != OrderStatus.Canceled)
                    {
                        FilterContext filters = new FilterContext();
                        filters.AddFilter(new EntityFilter<Product> {FieldName = "ProductId", Value = orderItem.MenuItem, ValueProperty = "Id", FilterType = FilterType.Equal});
                        DataList<StockItem> stockItems = DataSource.StockItems.GetItems(filters);

                        decimal amount = orderItem.Amount;
                        decimal totalAmount = stockItems.Sum(s => s.Amount);

                        if (totalAmount < amount)
                        {
                            if (inventoryCheck == null)
                            {
                                inventoryCheck = GetInventoryCheck(checkorder);
                            }
                            StockItem item = stockItems.FirstOrDefault();
                            if (item == null)
                            {
                                item = GetStockItem(orderItem.MenuItem, default(DateTime?), null);
                                DataSource.StockItems.Add(item);
                                stockItems.Add(item);
                            }
                            // Counted amount and difference follow the sales-order example: the
                            // first item is raised by amount - totalAmount.
                            AddCheckItem(inventoryCheck, item, item.Amount + amount - totalAmount, amount - totalAmount);
                        }

                        foreach (StockItem item in stockItems)
                        {
                            if (item.Amount > amount)
                            {
                                AddSalesTransaction(item, amount, checkorder.Date, orderItem);
                                amount = 0;
                                break;
                            }

                            if (item.Amount > 0)
                            {
                                amount -= item.Amount;
                                AddSalesTransaction(item, item.Amount, checkorder.Date, orderItem);
                                continue;
                            }

                            if (amount == 0)
                            {
                                break;
                            }
                        }
                    }
                }

                if (inventoryCheck != null)
                {
                    DataSource.InventoryCheckList.Add(inventoryCheck);
                }
            }
        }

        /// <summary>
        /// Applies an inventory count. For each counted line, the recorded quantity on the counted
        /// shelf (and date, when one is given) is compared with the counted Amount. The signed gap
        /// is written into the line's Difference, and transactions bring the shelf's items to the
        /// counted total. A zero difference books nothing.
        /// </summary>
        public void UpdateStock(InventoryCheck inventoryCheck)
        {
            if (inventoryCheck != null && inventoryCheck.Items != null)
            {
                foreach (InventoryCheckItem item in inventoryCheck.Items)
                {
                    // GetStockItems filters by date and shelf only when they are given, and
                    // creates and stores an item when nothing matches, so this list is never
                    // empty.
                    DataList<StockItem> stockItems = GetStockItems(item.Product, item.ExpirationDate, item.ShelfCell);

                    // Shelves are compared again because a line with no shelf gets items from
                    // every shelf from GetStockItems; only items whose ShelfCell equals the line's
                    // are summed.
                    decimal totalAmount = stockItems.Where(i => i.ShelfCell == item.ShelfCell).Sum(i => i.Amount);

                    // Positive means more was counted than recorded, negative means less: counted
                    // 4 against a recorded 8 gives -4.
                    item.Difference = item.Amount - totalAmount;

                    if (item.Difference > 0)
                    {
                        StockItem checkItem = stockItems.FirstOrDefault(i => i.ShelfCell == item.ShelfCell);
                        // The product's items may all lie on other shelves (a count without a
                        // shelf, say), so the surplus then opens a zero item on the counted shelf.
                        if (checkItem == null)
                        {
                            checkItem = GetStockItem(item.Product, item.ExpirationDate, item.ShelfCell);
                            DataSource.StockItems.Add(checkItem);
                        }
                        // The whole surplus goes to the first item on the shelf as a Purchasing
                        // movement.
                        AddInventoryCheckTransaction(checkItem, item.Difference, item.Id, inventoryCheck.ApproveDate.Value);
                    }
                    else if (item.Difference < 0)
                    {
                        // amount starts negative and moves toward zero as items are drawn down.
                        // Example: a shortfall of -4 over shelf items A = 2 and B = 6 empties A
                        // with a movement of -2, so amount becomes -2, and B then covers the rest
                        // with -2 and is left at 4.
                        decimal amount = item.Difference;
                        foreach (StockItem tempItem in stockItems)
                        {
                            if (tempItem.Amount > 0 && tempItem.ShelfCell == item.ShelfCell)
                            {
                                // An item holding less than the remaining shortfall is emptied;
                                // AddInventoryCheckTransaction turns the negative amount into a
                                // Sales movement of the item's whole balance.
                                if (tempItem.Amount < (amount * -1))
                                {
                                    amount = amount + tempItem.Amount;
                                    AddInventoryCheckTransaction(tempItem, tempItem.Amount*-1, item.Id, inventoryCheck.ApproveDate.Value);
                                }
                                else
                                {
                                    // This item covers what remains, so it gets the remaining
                                    // negative amount and the loop ends.
                                    AddInventoryCheckTransaction(tempItem, amount, item.Id, inventoryCheck.ApproveDate.Value);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion
    }
}
