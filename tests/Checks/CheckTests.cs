/*
 * Runs the table check workflow of the check manager: tables listed per hall, a check opened on a
 * table, lines added through the category and menu item commands, options chosen, lines sent to
 * the kitchen, cancelled, discounted, paid and completed. Each test's constructor seeds one hall
 * of three tables and two categories, and the helpers add menu items straight to the data source
 * and drive the manager the way the screen does. Several tests call RefreshDataSets and take a new
 * manager to check that what was shown was also stored. The last test swaps the client's clock for
 * one that throws, to see a completion fail halfway.
 */
using ERP.Model.Catalog;
using ERP.Model.Framework;
using ERP.Model.Sales;
using ERP.Service.Catalog;
using ERP.Service.Sales;
using ERP.Tests.Service;
using System.Linq;
using Xunit;

namespace ERP.Tests.Checks
{
    public class CheckTests : ServiceTestBase
    {
        private readonly Category _food = new Category { Code = "01", Name = "Yemek" };
        private readonly Category _drinks = new Category { Code = "02", Name = "İçecek" };

        /// <summary>
        /// xUnit builds a new instance for every test, so each one starts with the BD_D account,
        /// the hall Bahçe with tables 1 to 3 and the categories 01 and 02, all saved.
        /// </summary>
        public CheckTests()
        {
            GiveAccount("BD_D");
            DataSource.Sections.Add(new DomainSection { Name = "Bahçe", TableCount = 3 });
            DataSource.Categories.Add(_food);
            DataSource.Categories.Add(_drinks);
            DataSource.SaveChanges();
        }

        /// <summary>
        /// Builds a menu item in the food category, saved directly through the data source rather
        /// than a window, with an 8 % tax price and an integer unit that starts at 1 and follows
        /// the + and − commands; CategoryId is set with Category so the manager can match the item
        /// to category 01.
        /// </summary>
        private Product AddMenuItem(string name, decimal price, params OptionTitle[] options)
        {
            var product = new Product
            {
                Name = name,
                SalesPrice = price,
                Category = _food,
                CategoryId = _food.Id,
                Price = new Price { TaxType = new TaxType { Rate = 8 } },
                QuantityType = new QuantityType { IsInteger = true, UpdateQuantity = true, DefaultValue = 1 },
                Options = options.ToList()
            };
            DataSource.Products.Add(product);
            DataSource.SaveChanges();
            return product;
        }

        /// <summary>
        /// Opens the table's check in the manager and saves one line of the menu item, choosing the
        /// named options and the quantity first.
        /// </summary>
        private CheckOrderItemService AddLine(CheckManagerService manager, AccountService table, Product menuItem, int quantity, params string[] choices)
        {
            manager.ManageOrderCommand.Execute(table);
            manager.SelectCategoryCommand.Execute(manager.Categories.Single(c => c.Code == "01"));
            manager.SelectMenuItemCommand.Execute(manager.MenuItems.Single(p => p.Name == menuItem.Name));
            var line = (CheckOrderItemService)Client.OpenedWindows.Last();
            foreach (var choice in choices)
            {
                // The choice goes to the first option title that offers an option of that name, so
                // names must not repeat across a menu item's titles.
                var instance = line.OptionInstances.First(i => i.Options.Any(o => o.Name == choice));
                instance.SelectOptionCommand.Execute(instance.Options.Single(o => o.Name == choice));
            }
            // The loop starts at 1 because a new line already holds one; quantity 3 presses +
            // twice, and quantity 1 or less presses it never.
            for (int i = 1; i < quantity; i++)
            {
                line.PlusQuantityCommand.Execute(null);
            }
            line.SaveCommand.Execute(null);
            return line;
        }

        private AccountService Table(CheckManagerService manager, int no)
        {
            // Tables are looked up by their number in the seeded hall, the only one the manager
            // lists.
            return manager.AccountsBySection[manager.Sections.Single()].Single(a => a.TableNo == no);
        }

        [Fact]
        public void TablesAreListedAFreeTableGetsANewCheckAndAnOpenCheckKeepsItsTable()
        {
            var soup = AddMenuItem("Çorba", 30);
            var manager = GetService<CheckManagerService>();
            Assert.True(manager.Enabled);
            manager.SelectSectionCommand.Execute(manager.Sections.Single());
            Assert.Equal(new[] { "Bahçe 1", "Bahçe 2", "Bahçe 3" }, manager.CurrentAccounts.Select(a => a.Description));

            var table = manager.CurrentAccounts[1];
            manager.ManageOrderCommand.Execute(table);
            // A table with no open check gets a new, unsaved one, and the manager's selected order
            // is that same object.
            Assert.True(manager.SelectedOrder.IsNew);
            Assert.Same(table.CurrentOrder, manager.SelectedOrder);
            AddLine(manager, table, soup, 1);
            // The table counts as taken once a line is saved on its check.
            Assert.True(table.IsNotNull);

            // Another manager on a fresh read of the data (as after a restart).
            DataSource.RefreshDataSets();
            var again = GetService<CheckManagerService>();
            // Only table 2, the second in the list, has a check in the stored data.
            Assert.Equal(new[] { false, true, false }, again.AccountsBySection[again.Sections.Single()].Select(a => a.IsNotNull));
            again.ManageOrderCommand.Execute(Table(again, 2));
            // The new manager opens the stored check on table 2 rather than starting another one.
            Assert.Equal(table.CurrentOrder.CurrentItem.Id, again.SelectedOrder.CurrentItem.Id);
            Assert.Equal(30, again.SelectedOrder.TotalPrice);
            Assert.Equal("Çorba", ((CheckOrderItemService)again.SelectedOrder.OrderItems.Single()).MenuItem.Name);

            // A menu item saved from its window without its unit: + once makes two of it.
            GetService<DomainConfigurationService>().MenuItemCollection.AddItemCommand.Execute(null);
            var lentils = (MenuItemService)Client.OpenedWindows.Last();
            lentils.Name = "Mercimek";
            lentils.SalesPrice = 40;
            lentils.Category = lentils.Categories.Single(c => c.Code == "01");
            lentils.SaveCommand.Execute(null);
            // AddLine with quantity 2 presses + once, and the 80 below is 2 × 40.
            var line = AddLine(again, Table(again, 3), lentils.CurrentItem, 2);
            Assert.Equal(2, line.Quantity);
            Assert.Equal(80, again.SelectedOrder.TotalPrice);

            // A hall made in the definitions while the page is open shows its tables when chosen.
            GetService<DomainConfigurationService>().SectionCollection.AddItemCommand.Execute(null);
            var terrace = (DomainSectionService)Client.OpenedWindows.Last();
            terrace.Name = "Teras";
            terrace.TableCount = 2;
            terrace.SaveCommand.Execute(null);
            // Teras was saved after this manager was built, yet choosing it lists its two tables.
            again.SelectSectionCommand.Execute(again.Sections.Single(s => s.Name == "Teras"));
            Assert.Equal(new[] { "Teras 1", "Teras 2" }, again.CurrentAccounts.Select(a => a.Description));
        }

        private static OptionTitle Title(bool multiple, params OptionItem[] items)
        {
            return new OptionTitle { MultipleSelect = multiple, Options = items.ToList() };
        }

        [Fact]
        public void OptionsPriceTheLineAndSendingMovesOnlyWaitingLinesToTheKitchen()
        {
            // Size is a mandatory single choice whose option price multiplies the part of the base
            // above FixPrice, with the result rounded.
            var size = Title(false, new OptionItem { Name = "Küçük", Price = 1 }, new OptionItem { Name = "Büyük", Price = 1.5m });
            size.IsMandatory = true;
            size.PriceFactorIsMultiplier = true;
            size.RoundPrice = true;
            size.FixPrice = 5;
            // Zeytin is IsDefault, so it is ticked without being chosen; that is where the 4 in
            // the price comes from.
            var extras = Title(true, new OptionItem { Name = "Peynir", Price = 6 }, new OptionItem { Name = "Zeytin", Price = 4, IsDefault = true });
            var sauce = Title(false, new OptionItem { Name = "Acı", Price = 3 });
            sauce.IsFree = true;
            var pizza = AddMenuItem("Pizza", 40, size, extras, sauce);
            var portion = Title(false, new OptionItem { Name = "Tam", Amount = 1 }, new OptionItem { Name = "Buçuk", Amount = 1.5m });
            portion.IsAmount = true;
            var meatballs = AddMenuItem("Köfte", 100, portion);
            var weight = Title(false, new OptionItem { Name = "500 gr", Amount = 0.5m, Price = 30 });
            weight.IsAmount = true;
            var cheese = AddMenuItem("Peynir Tabağı", 80, weight);
            DataSource.Products.Add(new Product { Name = "Ayran", SalesPrice = 10, Category = _drinks, CategoryId = _drinks.Id });
            DataSource.SaveChanges();

            var manager = GetService<CheckManagerService>();
            var table = Table(manager, 1);
            manager.ManageOrderCommand.Execute(table);
            manager.SelectCategoryCommand.Execute(manager.Categories.Single(c => c.Code == "01"));
            // Only category 01 items are listed: Ayran, in the drinks category, is left out.
            Assert.Equal(new[] { "Köfte", "Peynir Tabağı", "Pizza" }, manager.MenuItems.Select(p => p.Name).OrderBy(n => n));
            manager.SelectMenuItemCommand.Execute(manager.MenuItems.Single(p => p.Name == "Pizza"));
            var unsized = (CheckOrderItemService)Client.OpenedWindows.Last();
            // With no size chosen the line cannot be saved, and running SaveCommand anyway adds
            // nothing to the check.
            Assert.False(unsized.CanBeSave);
            unsized.SaveCommand.Execute(null);
            Assert.Empty(manager.SelectedOrder.OrderItems);

            // (40 - 5) * 1.5 + 5 = 57.5, rounded up to 58; extras 6 + 4; the free sauce 0.
            var large = AddLine(manager, table, pizza, 1, "Büyük", "Peynir", "Acı");
            Assert.Equal(68, large.Price);
            Assert.Equal(68, large.TotalPrice);
            var check = manager.SelectedOrder;
            // Sending now marks the pizza line Preparing; lines added after this stay waiting
            // until the next send.
            check.SendCommand.Execute(null);

            var portions = AddLine(manager, table, meatballs, 2, "Buçuk");
            // The Buçuk portion counts 1.5 per piece, so two pieces are an amount of 3 and 3 × 100
            // = 300.
            Assert.Equal(3, portions.Amount);
            Assert.Equal(300, portions.TotalPrice);
            var plate = AddLine(manager, table, cheese, 1, "500 gr");
            // The option's price 30 stands for an amount of 0.5, so the line price is 30 / 0.5 =
            // 60 per unit and the total 60 × 0.5 = 30; the menu item's 80 plays no part.
            Assert.Equal(60, plate.Price);
            Assert.Equal(30, plate.TotalPrice);
            // Only the pizza, sent before the other two were added, is Preparing.
            Assert.Equal(new[] { OrderStatus.Preparing, OrderStatus.WaitingSummary, OrderStatus.WaitingSummary }, check.OrderItems.Cast<CheckOrderItemService>().Select(i => i.Status));

            check.SendCommand.Execute(null);
            Assert.All(check.OrderItems.Cast<CheckOrderItemService>(), i => Assert.Equal(OrderStatus.Preparing, i.Status));
            // The second send moves both waiting lines; the total is 68 + 300 + 30 = 398.
            Assert.Equal(398, check.TotalPrice);

            // A multiplier title with multiple choice prices the line by the ticked option: 15 * 2.
            var cup = Title(true, new OptionItem { Name = "Kupa", Price = 2 });
            cup.PriceFactorIsMultiplier = true;
            Assert.Equal(30, AddLine(manager, table, AddMenuItem("Salep", 15, cup), 1, "Kupa").Price);
        }

        [Fact]
        public void PaymentsAndDiscountsCloseTheCheckWhenNothingIsLeftToPay()
        {
            var meatballs = AddMenuItem("Köfte", 100);
            // Ten in stock lets the end of the test see how much the completed check drew.
            DataSource.StockItems.Add(new ERP.Model.Stock.StockItem { Product = meatballs, ProductId = meatballs.Id, Amount = 10 });
            DataSource.SaveChanges();
            var manager = GetService<CheckManagerService>();
            var table = Table(manager, 1);
            AddLine(manager, table, meatballs, 2);
            var check = manager.SelectedOrder;
            check.SendCommand.Execute(null);
            // A sent line cancelled later draws no stock when the check completes.
            check.SelectedOrderItem = AddLine(manager, table, meatballs, 1);
            check.SendCommand.Execute(null);
            // The line just sent is the selected one, so it is the one cancelled, and the total
            // keeps only the first two meatballs, 2 × 100.
            check.CancelItemCommand.Execute(null);
            Assert.Equal(200, check.TotalPrice);

            check.SelectedDiscountRate = 2;
            // Each discount step is ten percent as asserted here: step 2 takes 40 off 200, step 0
            // restores 200 and step 1 leaves 180.
            Assert.Equal(160, check.TotalPrice);
            check.SelectedDiscountRate = 0;
            Assert.Equal(200, check.TotalPrice);
            check.SelectedDiscountRate = 1;
            Assert.Equal(180, check.RemainingTotal);
            check.PaymentCommand.Execute(null);
            // The payment opens with the amount still to pay.
            Assert.Equal(180, check.PaymentAmount);
            // "Ödeme" inside the open check window opens no second copy of it.
            check.PaymentCommand.Execute(null);
            Assert.Single(Client.OpenedWindows, w => w == check);

            check.SelectedPaymentType = 1;
            check.PaymentAmount = 50;
            check.AddPaymentCommand.Execute(null);
            check.RemovePaymentCommand.Execute(check.Payments.Single());
            Assert.Equal(180, check.RemainingTotal);
            // Reading the raw stored check shows that removing the payment was written through,
            // not only dropped from the window.
            Assert.Empty(Newtonsoft.Json.JsonConvert.DeserializeObject<CheckOrder>(DataSource.Read("CheckOrder", check.CurrentItem.Id)).Payments);
            check.SelectedPaymentType = 0;
            check.PaymentAmount = 100;
            check.AddPaymentCommand.Execute(null);
            // After 100 of 180, 80 is left; 81 is more than that, so the payment is not taken and
            // the remaining stays 80.
            check.PaymentAmount = 81;
            check.AddPaymentCommand.Execute(null);
            Assert.Equal(80, check.RemainingTotal);
            // The check stays open while anything is left to pay.
            Assert.Equal(OrderStatus.OPEN, check.CurrentItem.Status);

            check.SelectedPaymentType = 1;
            check.PaymentAmount = 80;
            // These 80 clear what is left, which completes the check.
            check.AddPaymentCommand.Execute(null);
            CheckOrder stored = check.CurrentItem;
            Assert.Equal(OrderStatus.Completed, stored.Status);
            Assert.True(stored.OrderNo > 0);
            // The stored order of payments shows that type 0 is CreditCard and type 1 Cash.
            Assert.Equal(new[] { PaymentType.CreditCard, PaymentType.Cash }, stored.Payments.Select(p => p.PaymentType));
            // 10 − 2 = 8: the two sent meatballs are drawn and the cancelled one is not.
            Assert.Equal(8, DataSource.StockItems.GetItems().Single().Amount);
            // On completion the table gets a new check object and counts as free again.
            Assert.NotSame(check, table.CurrentOrder);
            Assert.False(table.IsNotNull);
            DataSource.RefreshDataSets();
            // After a fresh read a completed check is no longer among the manager's orders.
            Assert.Empty(GetService<CheckManagerService>().Orders);
        }

        [Fact]
        public void AWaitingLineIsRemovedASentLineIsCancelledAndACancelledCheckFreesItsTable()
        {
            var soup = AddMenuItem("Çorba", 30);
            var meatballs = AddMenuItem("Köfte", 100);
            var salad = AddMenuItem("Salata", 20);
            var manager = GetService<CheckManagerService>();
            var table = Table(manager, 3);
            var soupLine = AddLine(manager, table, soup, 1);
            AddLine(manager, table, meatballs, 1);
            var check = manager.SelectedOrder;
            check.SendCommand.Execute(null);
            var saladLine = AddLine(manager, table, salad, 1);
            // Soup and meatballs are sent and the salad waits: 30 + 100 + 20 = 150.
            Assert.Equal(150, check.TotalPrice);

            check.SelectedOrderItem = saladLine;
            check.CancelItemCommand.Execute(null);
            check.SelectedOrderItem = soupLine;
            check.CancelItemCommand.Execute(null);
            // The waiting salad is removed outright, while the sent soup is cancelled and stays on
            // the check, so only the meatballs' 100 counts.
            Assert.Equal(100, check.TotalPrice);
            DataSource.RefreshDataSets();
            CheckOrder stored = DataSource.CheckOrders.GetItems().Single();
            // The stored check keeps the cancelled soup with its status and has no salad line at
            // all.
            Assert.Equal(new[] { OrderStatus.Canceled, OrderStatus.Preparing }, stored.OrderItems.Select(i => i.Status));
            Assert.Equal(100, stored.TotalPrice);

            check.CancelOrderCommand.Execute(null);
            Assert.Equal(OrderStatus.Canceled, check.CurrentItem.Status);
            Assert.NotSame(check, table.CurrentOrder);
            var again = GetService<CheckManagerService>();
            // Cancelling the whole check frees the table and leaves no order to list.
            Assert.False(Table(again, 3).IsNotNull);
            Assert.Empty(again.Orders);
        }

        [Fact]
        public void AReopenedCheckKeepsTheChosenOptionsOfItsLinesAndItsDiscount()
        {
            var size = Title(false, new OptionItem { Name = "Küçük", Price = 1 }, new OptionItem { Name = "Büyük", Price = 2 });
            size.IsMandatory = true;
            size.PriceFactorIsMultiplier = true;
            var extras = Title(true, new OptionItem { Name = "Peynir", Price = 6 }, new OptionItem { Name = "Zeytin", Price = 4 });
            var pizza = AddMenuItem("Pizza", 40, size, extras);
            var soup = AddMenuItem("Çorba", 30);
            var manager = GetService<CheckManagerService>();
            AddLine(manager, Table(manager, 2), pizza, 1, "Büyük", "Zeytin");
            manager.SelectedOrder.SelectedDiscountRate = 1;
            manager.SelectedOrder.SendCommand.Execute(null);

            DataSource.RefreshDataSets();
            var again = GetService<CheckManagerService>();
            AddLine(again, Table(again, 2), soup, 1);
            var check = again.SelectedOrder;
            var line = (CheckOrderItemService)check.OrderItems.First();
            // Descriptions come from the stored choices, including Zeytin, which was chosen rather
            // than being a default.
            Assert.Equal(new[] { "Büyük", "Zeytin" }, line.OptionInstances.Select(i => i.Description));
            Assert.True(check.PaymentEnabled);
            Assert.Equal(1, check.SelectedDiscountRate);
            // Büyük doubles the base, 40 × 2 = 80, plus Zeytin 4 gives 84; with the soup 114, and
            // discount step 1 takes ten percent.
            Assert.Equal((84 + 30) * 0.9m, check.TotalPrice);
        }

        /// <summary>
        /// A client whose server time throws while Fail is set, used to make the completion of a
        /// check fail after its payment.
        /// </summary>
        private class FailingClock : TestClientManager
        {
            public bool Fail { get; set; }

            public override System.DateTime ServerNow
            {
                get { return Fail ? throw new System.InvalidOperationException("saat yok") : base.ServerNow; }
            }
        }

        [Fact]
        public void ACheckWhoseCompletionFailsStaysOpenOnItsTable()
        {
            var soup = AddMenuItem("Çorba", 30);
            var client = new FailingClock();
            // This separate client needs the BD_D account code the other tests get from the
            // constructor.
            client.ConfigurationService.AccountService.ProductCode = "BD_D";
            var manager = client.GetService<CheckManagerService>();
            var table = Table(manager, 1);
            manager.ManageOrderCommand.Execute(table);
            // GetItemService builds the line for the menu item without the category and item
            // commands.
            var line = manager.SelectedOrder.GetItemService(soup);
            line.SaveCommand.Execute(null);
            var check = manager.SelectedOrder;
            check.PaymentAmount = 30;
            client.Fail = true;
            // A payment of 30 covers the whole check, so completion starts, reads the server time
            // and throws out of the command.
            Assert.Throws<System.InvalidOperationException>(() => check.AddPaymentCommand.Execute(null));

            client.Fail = false;
            Assert.True(table.IsNotNull);
            // The failed completion leaves the check open on its table, and it can still be
            // completed once the clock works.
            Assert.True(check.CompleteOrderEnabled);
            check.CompleteOrderCommand.Execute(null);
            Assert.Equal(OrderStatus.Completed, check.CurrentItem.Status);
        }
    }
}
