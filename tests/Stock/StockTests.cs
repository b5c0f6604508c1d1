/*
 * Drives the stock screens the way a user would, through list and form commands, and checks the
 * stored stock afterwards. Each test starts on a new database from ServiceTestBase and grants an
 * account with the rayon module. It builds its data through the helpers: products whose quantity
 * type updates stock, stock rows on named shelf cells, and shelf schemes whose cells are reloaded
 * after saving. Forms are read as the last window the test host recorded, so the command that
 * opens a form must run right before the cast that picks it up.
 */
using ERP.Model.Catalog;
using ERP.Model.Framework;
using ERP.Model.Purchasing;
using ERP.Model.Sales;
using ERP.Model.Stock;
using ERP.Service.Catalog.Migration.Model;
using ERP.Service.Sales;
using ERP.Service.Stock;
using ERP.Tests.Service;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ERP.Tests.Stock
{
    public class StockTests : ServiceTestBase
    {
        /// <summary>
        /// Every product gets the same sales price and a stock-updating integer quantity type, and
        /// only the purchasing price differs between calls. The product is added but not saved, and
        /// callers save once after adding all their rows.
        /// </summary>
        private Product AddProduct(string name, string barcode, decimal purchasingPrice)
        {
            var product = new Product
            {
                Name = name,
                Barcode = barcode,
                SalesPrice = 10,
                QuantityType = new QuantityType { UpdateQuantity = true, IsInteger = true, DefaultValue = 1 },
                Price = new Price { PurchasingPrice = purchasingPrice, TaxType = new TaxType { Rate = 18 } }
            };
            DataSource.Products.Add(product);
            return product;
        }

        /// <summary>
        /// The shelf is given as a cell code string such as "A-1-1", not as a ShelfCell, and the
        /// unit price defaults to 5; nothing is saved here.
        /// </summary>
        private StockItem AddStock(Product product, decimal amount, string shelfCell, decimal price = 5)
        {
            var item = new StockItem { Product = product, Amount = amount, ShelfCell = shelfCell, Price = price };
            DataSource.StockItems.Add(item);
            return item;
        }

        private void AddScheme(string code, int columns, int rows)
        {
            DataSource.StockSchemes.Add(new StockScheme { Code = code, Name = code, ColumnCount = columns, RowCount = rows });
            DataSource.SaveChanges();
            // ShelfCells is refreshed after the save so that GetByCode can find the new scheme's
            // cells at once. For example, 1 column and 2 rows give A-1-1 and A-1-2.
            DataSource.ShelfCells.Refresh();
        }

        private static void AddLine(InventoryCheckService check, Product product, decimal amount, ShelfCell shelfCell)
        {
            // The form's empty row is selected before its fields are set; once filled it counts as
            // a real line, and the form shows a new empty row after it.
            var row = check.EmptyItem;
            check.SelectedItem = row;
            row.Product = product;
            row.Amount = amount;
            row.ShelfCell = shelfCell;
        }

        private static string DataFile(string name)
        {
            // Walks up from the test binary folder through its parents until Stock/Data holds the
            // named file, so the sample files are found in the source tree.
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "Stock", "Data", name)))
            {
                folder = folder.Parent;
            }
            return Path.Combine(folder.FullName, "Stock", "Data", name);
        }

        /// <summary>
        /// Tea has 3 on A-1-1 and 4 on A-1-2, so its total is 7 and A-1-1 alone holds 3. The name
        /// filter "Ça" matches both tea rows, and adding the shelf filter leaves only the row with
        /// 4.
        /// </summary>
        [Fact]
        public void StockLevelsPerProductAndShelfAndASaleDrawsFromThemWithAnAutomaticCountForAShortage()
        {
            GiveAccount("BD_K", "RayonManagement");
            var tea = AddProduct("Çay", "111", 5);
            AddStock(tea, 3, "A-1-1");
            AddStock(tea, 4, "A-1-2");
            var sugar = AddProduct("Şeker", "222", 2);
            AddStock(sugar, 10, "A-1-1");
            DataSource.SaveChanges();

            var stock = GetService<StockService>();
            Assert.Equal(7, stock.GetStockAmount(tea));
            Assert.Equal(3, stock.GetStockAmount(tea, null, "A-1-1"));
            var list = stock.StockItemCollection;
            var filters = (StockItemFilters)list.FilterContext;
            filters.Name.Value = "Ça";
            list.GetItemsCommand.Execute(null);
            Assert.Equal(2, list.Count);
            filters.ShelfCell.Value = "A-1-2";
            list.GetItemsCommand.Execute(null);
            Assert.Equal(4, list.Items.Single().Amount);

            // A POS sale of 10 with 7 in stock.
            GetService<SalesService>().OrderCollection.AddItemCommand.Execute(null);
            // The sale form opens as the last window; setting the product on EmptyOrderItem adds a
            // line, and that line's amount is then raised to 10.
            var pos = (SalesOrderService)Client.OpenedWindows.Last();
            pos.EmptyOrderItem.Product = tea;
            pos.OrderItems.First().Amount = 10;
            pos.CompleteOrderCommand.Execute(null);

            // Selling 10 with 7 in stock leaves tea at 0 and sugar untouched. The missing 3 are
            // booked by an approved count named after the order number, whose one line has a
            // difference of 3, while the sales transactions still total the full 10.
            Assert.Equal(0, stock.GetStockAmount(tea));
            Assert.Equal(10, stock.GetStockAmount(sugar));
            var check = DataSource.InventoryCheckList.GetItems().Single();
            Assert.Equal("Sipariş No: " + DataSource.SalesOrders.GetItems().Single().OrderNo, check.Name);
            Assert.Equal(InventoryCheckStatus.Approved, check.Status);
            Assert.Equal(3, check.Items.Single().Difference);
            Assert.Equal(10, DataSource.Transactions.GetItems().Where(t => t.Type == TransactionType.Sales).Sum(t => t.Amount));
        }
    
        [Fact]
        public void AnApprovedCountSetsTheStockOfEachLineToWhatWasCounted()
        {
            GiveAccount("BD_K", "RayonManagement");
            // Scheme A with 1 column and 2 rows gives exactly the cells A-1-1 and A-1-2 used
            // below.
            AddScheme("A", 1, 2);
            var tea = AddProduct("Çay", "111", 5);
            AddStock(tea, 3, "A-1-1");
            AddStock(tea, 4, "A-1-2");
            var sugar = AddProduct("Şeker", "222", 2);
            AddStock(sugar, 10, "A-1-1");
            DataSource.SaveChanges();

            var list = GetService<StockService>().InventoryCheckCollection;
            list.AddItemCommand.Execute(null);
            var check = (InventoryCheckService)Client.OpenedWindows.Last();
            check.CurrentItem.Name = "Yıl sonu";
            AddLine(check, tea, 5, DataSource.ShelfCells.GetByCode("A-1-1"));
            AddLine(check, tea, 1, DataSource.ShelfCells.GetByCode("A-1-2"));
            AddLine(check, sugar, 4, null);
            // Three lines are entered but four rows are shown, because the last row is the empty
            // one.
            Assert.Equal(3, check.CurrentItem.Items.Count);
            Assert.Equal(4, check.Items.Count);
            // Before approval each row shows the stock of its shelf and the difference it will book.
            Assert.Equal(new decimal[] { 3, 4, 0, 0 }, check.Items.Select(i => i.StockAmount));
            // Counting 5 against 3 gives 2, and counting 1 against 4 gives -3. Sugar has no shelf,
            // so its stock shows 0 and the difference is the full 4, and the empty row stays at 0.
            Assert.Equal(new decimal[] { 2, -3, 4, 0 }, check.Items.Select(i => i.Difference));
            check.ApproveCommand.Execute(null);

            var stock = GetService<StockService>();
            // After approval each tea shelf holds exactly what was counted. Sugar rises to 14
            // because the shelfless line adds 4 beside the 10 on A-1-1 instead of replacing them.
            Assert.Equal(5, stock.GetStockAmount(tea, null, "A-1-1"));
            Assert.Equal(1, stock.GetStockAmount(tea, null, "A-1-2"));
            Assert.Equal(14, stock.GetStockAmount(sugar));
            list.GetItemsCommand.Execute(null);
            var stored = list.Items.Single();
            Assert.Equal(InventoryCheckStatus.Approved, stored.Status);
            // The stored count keeps only the three real lines, without the empty row.
            Assert.Equal(new decimal[] { 2, -3, 4 }, stored.Items.Select(i => i.Difference));
            // An approved count locks the form's line list and can no longer be deleted from the
            // list screen.
            Assert.False(check.CheckListEnabled);
            list.SelectedItem = stored;
            Assert.False(list.CanBeDeletedItem);
        }
    
        [Fact]
        public void ACountUploadFromXlsxXlsOrCsvAddsTheRowsMatchedByBarcodeAndReportsTheOthers()
        {
            GiveAccount("BD_K", "RayonManagement");
            var tea = AddProduct("Çay", "8690000000011", 5);
            var sugar = AddProduct("Şeker", "8690000000028", 2);
            AddProduct("Poşet", null, 0);
            DataSource.SaveChanges();

            // Each format loads into a new count form of its own, and all three must give the same
            // rows, amounts and expiration dates.
            foreach (var file in new[] { "count.xlsx", "count.xls", "count.csv" })
            {
                var list = GetService<StockService>().InventoryCheckCollection;
                list.AddItemCommand.Execute(null);
                var check = (InventoryCheckService)Client.OpenedWindows.Last();
                check.OpenUploadCommand.Execute(null);
                var upload = (InventoryCheckUploadService)Client.OpenedWindows.Last();
                // OpenExcelFileCommand takes its path from the host's file dialog, which returns
                // whatever FileToOpen holds.
                Client.FileToOpen = DataFile(file);
                upload.OpenExcelFileCommand.Execute(null);
                upload.MoveNextCommand.Execute(null);
                // Every model property is matched to the column of the same name, so the sample
                // files must carry those names as headers.
                foreach (var property in upload.Item.ModelProperties)
                {
                    upload.SelectedModelProperty = property;
                    upload.SelectedColumn = property.Name;
                    upload.MatchCommand.Execute(null);
                }
                // Back to a sheet without the matched columns: the matches are flagged.
                upload.MovePreviousCommand.Execute(null);
                var other = new System.Data.DataTable();
                other.Columns.Add("Ürün");
                other.Rows.Add("Çay");
                // This one-column table replaces the data page, and none of the matched columns
                // are in it.
                upload.SelectedDataPage = new DataPage { Columns = new HashSet<string> { "Ürün" }, Data = other };
                upload.MoveNextCommand.Execute(null);
                upload.MoveNextCommand.Execute(null);
                // Two forward moves stop on page 1 with HasError set, because the matches point at
                // columns this sheet lacks.
                Assert.Equal(1, upload.SelectedPage);
                Assert.True(upload.HasError);
                upload.MovePreviousCommand.Execute(null);
                // Putting back the file's single page clears the mismatch, and the next two moves
                // reach the result page.
                upload.SelectedDataPage = upload.DataPages.Single();
                upload.MoveNextCommand.Execute(null);
                upload.MoveNextCommand.Execute(null);

                // Row 2 has a bad amount, row 3 an unknown barcode.
                Assert.Equal(new[] { sugar, null }, upload.UnvalidItems.Select(i => i.Product));
                // Two rows go through and two are reported. Sugar is among both, so the file holds
                // a good sugar row as well as the bad one.
                Assert.Equal("Aktarılacak Kayıt sayısı: 2, sorunlu kayıt sayısı: 2", upload.ResultText);
                upload.CompleteDataLoadingCommand.Execute(null);
                Assert.Contains(upload.Id, Client.ClosedDialogs);
                // Completing the upload closes its dialog and adds the good rows to the count in
                // file order: tea with 12, then sugar with 3.
                Assert.Equal(new[] { tea, sugar }, check.CurrentItem.Items.Select(i => i.Product));
                Assert.Equal(new decimal[] { 12, 3 }, check.CurrentItem.Items.Select(i => i.Amount));
                Assert.Equal(new DateTime?[] { new DateTime(2027, 5, 31), new DateTime(2027, 1, 15) }, check.CurrentItem.Items.Select(i => i.ExpirationDate));
            }
        }
    
        [Fact]
        public void AStartedTransferMovesPackagesIntoUnitsOfAnotherProductOnAnotherShelf()
        {
            GiveAccount("BD_K", "RayonManagement");
            AddScheme("A", 1, 1);
            AddScheme("B", 1, 1);
            var box = AddProduct("Çay 12'li Koli", "100", 24);
            // The box stock row holds 5 packages on A-1-1 at 25 each, and the transfers below draw
            // from it.
            var boxes = AddStock(box, 5, "A-1-1", 25);
            var tea = AddProduct("Çay", "111", 2);
            DataSource.SaveChanges();
            var stock = GetService<StockService>();
            var list = stock.StockTransferCollection;

            // Two transfers move 2 and then 1 package, and each package turns into 12 units of tea
            // on B-1-1.
            foreach (var packages in new decimal[] { 2, 1 })
            {
                list.AddItemCommand.Execute(null);
                var transfer = (StockTransferService)Client.OpenedWindows.Last();
                transfer.CurrentItem.Name = "Reyon dolumu";
                var entry = transfer.EmptyItem;
                transfer.SelectedItem = entry;
                entry.StockItem = boxes;
                entry.Amount = packages;
                entry.PackageCount = 12;
                entry.NewProductId = tea.Id;
                entry.NewShelfCell = DataSource.ShelfCells.GetByCode("B-1-1");
                // The filled entry enables starting the transfer, and once it has started the
                // entry can no longer be removed.
                Assert.True(transfer.StartTransferEnabled);
                transfer.StartTransferCommand.Execute(null);
                Assert.False(entry.RemoveEnabled);
            }

            // 5 − 2 − 1 leaves 2 boxes. Tea ends with (2 + 1) × 12 = 36 units on one row on B-1-1,
            // since Single would fail on two rows. Each unit is priced at the package price split
            // by the package count, 25 / 12.
            Assert.Equal(2, stock.GetStockAmount(box));
            var units = DataSource.StockItems.GetItems().Single(i => i.ShelfCell == "B-1-1");
            Assert.Same(tea, units.Product);
            Assert.Equal(36, units.Amount);
            Assert.Equal(25m / 12, units.Price);
            list.GetItemsCommand.Execute(null);
            // Both transfers are stored as Completed, and a completed transfer can't be deleted.
            Assert.All(list.Items, t => Assert.Equal(StockTransferStatus.Completed, t.Status));
            list.SelectedItem = list.Items.First();
            Assert.False(list.CanBeDeletedItem);
        }
    
        [Fact]
        public void AShelfLayoutHasAUniqueCodeAndCannotShrinkOverCellsThatHoldStock()
        {
            GiveAccount("BD_K", "RayonManagement");
            var list = GetService<StockService>().StockSchemeCollection;
            // Starts a new scheme when given null, or else selects and edits the given one, and
            // returns the form that was just opened.
            StockSchemeService Open(StockScheme scheme)
            {
                if (scheme == null)
                {
                    list.AddItemCommand.Execute(null);
                }
                else
                {
                    list.SelectedItem = scheme;
                    list.EditItemCommand.Execute(null);
                }
                return (StockSchemeService)Client.OpenedWindows.Last();
            }

            var form = Open(null);
            form.Name = "Raf A";
            form.Code = "A";
            form.ColumnCount = 3;
            form.RowCount = 2;
            // Scheme A with 3 columns and 2 rows saves as 6 cells coded scheme-column-row, so
            // A-3-2 lies in row 2.
            Assert.True(form.Save());
            var twin = Open(null);
            twin.Name = "Raf A2";
            twin.Code = "A";
            twin.ColumnCount = twin.RowCount = 1;
            // A second scheme with code A is refused, and the error is attached to Code.
            Assert.False(twin.Save());
            Assert.Equal(new[] { "Aynı koda sahip reyon bulunmaktadır!" }, twin.GetErrors("Code"));
            Assert.Equal(2, DataSource.ShelfCells.GetByCode("A-3-2").Row);
            Assert.Equal(6, DataSource.ShelfCells.GetByScheme("A").Count);

            var scheme = form.CurrentItem;
            // This form is left unsaved, so the scheme still has 2 rows when stock is placed.
            Open(scheme).RowCount = 1;
            // The stock of 4 sits on A-2-2, which is in the second column and the second row.
            var stockItem = AddStock(AddProduct("Çay", "111", 5), 4, "A-2-2");
            DataSource.SaveChanges();
            var shrink = Open(scheme);
            shrink.RowCount = 1;
            // Cutting rows or columns to 1 would drop A-2-2 while it holds stock, so both saves
            // fail.
            Assert.False(shrink.Save());
            Assert.Equal(new[] { "Raflar dolu olduğu için satır azaltamazsınız!" }, shrink.GetErrors("RowCount"));
            shrink.RowCount = 2;
            shrink.ColumnCount = 1;
            Assert.False(shrink.Save());

            // Once the amount is 0 and saved, the same shrink succeeds: 3 columns × 1 row leaves 3
            // cells.
            stockItem.Amount = 0;
            DataSource.StockItems.Update(stockItem);
            DataSource.SaveChanges();
            shrink = Open(scheme);
            shrink.RowCount = 1;
            Assert.True(shrink.Save());
            Assert.Equal(3, DataSource.ShelfCells.GetByScheme("A").Count);
        }
    
        [Fact]
        public void TheTransactionListIsFilteredByProductNameDateAndType()
        {
            GiveAccount("BD_K", "RayonManagement");
            var tea = AddProduct("Çay", "111", 5);
            AddStock(tea, 10, "A-1-1");
            var sugar = AddProduct("Şeker", "222", 2);
            AddStock(sugar, 10, "A-1-1");
            DataSource.SaveChanges();
            var stock = GetService<StockService>();
            // Two sales of 2 each, tea on day 5 and sugar on day 6, then a purchase of 5 tea on
            // day 7; the three calls yield the three transactions counted below.
            foreach (var (product, day) in new[] { (tea, 5), (sugar, 6) })
            {
                stock.UpdateStock(new SalesOrder
                {
                    Date = new DateTime(2026, 1, day),
                    OrderItems = new List<SalesOrderItem> { new SalesOrderItem { Id = day, Product = product, Amount = 2 } }
                });
            }
            stock.UpdateStock(new PurchasingOrder
            {
                Date = new DateTime(2026, 1, 7),
                OrderItems = new List<PurchasingOrderItem> { new PurchasingOrderItem { Id = 1, Product = tea, Amount = 5, Price = 5, ShelfCell = "A-1-1" } }
            });
            DataSource.SaveChanges();

            var list = stock.TransactionCollection;
            var filters = (TransactionFilters)list.FilterContext;
            list.GetItemsCommand.Execute(null);
            Assert.Equal(3, list.Count);
            filters.Type.Value = TransactionType.Sales;
            list.GetItemsCommand.Execute(null);
            // The sales filter keeps the two sales, with tea before sugar.
            Assert.Equal(new[] { tea, sugar }, list.Items.Select(t => t.StockItem.Product));
            filters.Name.Value = "Ça";
            list.GetItemsCommand.Execute(null);
            // Adding the name filter "Ça" leaves only tea's sale, the one on day 5.
            Assert.Equal(new DateTime(2026, 1, 5), list.Items.Single().TransactionDate);
            filters.Type.Value = default(TransactionType);
            filters.TransactionStartDate.Value = new DateTime(2026, 1, 6);
            filters.TransactionEndDate.Value = new DateTime(2026, 1, 7);
            list.GetItemsCommand.Execute(null);
            // The name filter is still set, so within days 6 to 7 the sugar sale drops out by name
            // and only the tea purchase remains.
            Assert.Equal(TransactionType.Purchasing, list.Items.Single().Type);
            // The tea stock row holds 10 − 2 + 5 = 13.
            Assert.Equal(13, list.Items.Single().StockItem.Amount);
            // The shelf column is shown, and transactions can't be edited from this list.
            Assert.True(list.ShelfCellVisible);
            Assert.False(list.CanBeEditItem);
        }
    }
}
