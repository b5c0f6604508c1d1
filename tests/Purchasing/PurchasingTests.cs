/*
 * xUnit tests that drive the purchasing and finance services through their commands, as the
 * screens would, on a ServiceTestBase that supplies DataSource, Client and GetService. Each test
 * calls GiveAccount with the same argument before using any service. Helpers save products and
 * firms straight into the data source. Forms are opened by a list's AddItemCommand or
 * EditItemCommand, then taken as the newest entry in Client.OpenedWindows. Orders are built in a
 * fixed sequence: open the order, fill a line, add payment plans, then complete it.
 */
using ERP.Model.Catalog;
using ERP.Model.Finance;
using ERP.Model.Framework;
using ERP.Model.Purchasing;
using ERP.Service.Finance;
using ERP.Service.Purchasing;
using ERP.Service.Stock;
using ERP.Tests.Service;
using System;
using System.Linq;
using Xunit;

namespace ERP.Tests.Purchasing
{
    public class PurchasingTests : ServiceTestBase
    {
        /// <summary>
        /// Saves the product at once so that later queries and stock lookups can find it. Its
        /// barcode is the same as its name, and its quantity type updates stock with a default of
        /// 1. PurchasingPrice is the price before tax: the order test charges 10 a unit plus 20%
        /// tax.
        /// </summary>
        private Product NewProduct(string name, decimal purchasingPrice, int taxRate)
        {
            var product = new Product
            {
                Name = name,
                Barcode = name,
                QuantityType = new QuantityType { UpdateQuantity = true, DefaultValue = 1 },
                Price = new Price { PurchasingPrice = purchasingPrice, WithoutTax = true, TaxType = new TaxType { Rate = taxRate } }
            };
            DataSource.Products.Add(product);
            DataSource.SaveChanges();
            return product;
        }

        /// <summary>
        /// Saves a firm with one contact directly, without the firm form, for tests that only need
        /// an existing firm to choose.
        /// </summary>
        private Firm NewFirm(string name, string phone)
        {
            var firm = new Firm { Name = name, Contacts = new System.Collections.Generic.List<FirmContact> { new FirmContact { Phone = phone } } };
            DataSource.Firms.Add(firm);
            DataSource.SaveChanges();
            return firm;
        }

        /// <summary>
        /// Opens a new purchasing order from the hub, as the list's add command does.
        /// </summary>
        private PurchasingOrderService NewOrder(PurchasingService hub, Firm firm)
        {
            // The cast on the next line works only if this command leaves the new order form as
            // the last opened window; any other window there would make the cast throw.
            hub.OrderCollection.AddItemCommand.Execute(null);
            var order = (PurchasingOrderService)Client.OpenedWindows.Last();
            order.Firm = firm;
            return order;
        }

        private PurchasingOrderItemService AddLine(PurchasingOrderService order, Product product, decimal amount)
        {
            // A line is filled in by setting Product and Amount on the order's EmptyOrderItem; the
            // order's totals then include it.
            var line = (PurchasingOrderItemService)order.EmptyOrderItem;
            line.Product = product;
            line.Amount = amount;
            return line;
        }

        /// <summary>
        /// Each plan amount is put into PlanAmount and added as one payment plan, in the order
        /// given, before completing. The plans need to cover the order total, because completion is
        /// disabled until they do. The result is CurrentItem, whose OrderNo the return tests search
        /// by.
        /// </summary>
        private PurchasingOrder CompletedOrder(PurchasingService hub, Firm firm, Product product, decimal amount, params decimal[] plans)
        {
            var order = NewOrder(hub, firm);
            AddLine(order, product, amount);
            foreach (var plan in plans)
            {
                order.PlanAmount = plan;
                order.AddPaymentPlanCommand.Execute(null);
            }
            order.CompleteOrderCommand.Execute(null);
            return order.CurrentItem;
        }

        [Fact]
        public void FirmsAreCreatedAndEditedWithContactsAndFoundByNameOrPhone()
        {
            GiveAccount("BD_K");
            var firms = GetService<PurchasingService>().FirmCollection;

            firms.AddItemCommand.Execute(null);
            var form = (FirmService)Client.OpenedWindows.Last();
            // Saving with no name leaves the form open, so its Id is not yet among the closed
            // dialogs.
            form.SaveCommand.Execute(null);
            Assert.DoesNotContain(form.Id, Client.ClosedDialogs);
            form.Name = "Anadolu Gıda";
            form.AddContactCommand.Execute("5321112233");
            form.SaveCommand.Execute(null);
            Assert.Contains(form.Id, Client.ClosedDialogs);
            // The second firm gives the phone filter a number to tell apart from the first firm's.
            NewFirm("Marmara Toptan", "2164445566");

            firms.GetItemsCommand.Execute(null);
            firms.SelectedItem = firms.Items.Single(f => f.Name == "Anadolu Gıda");
            firms.EditItemCommand.Execute(null);
            form = (FirmService)Client.OpenedWindows.Last();
            Assert.Equal("5321112233", form.Contacts.Single().Phone);
            form.AddContactCommand.Execute("5334445566");
            form.SaveCommand.Execute(null);

            var filters = (FirmFilters)firms.FilterContext;
            // The partial name "Anad" still matches one firm. Both phones come back in the order
            // they were added, which shows that the edit added a contact and kept the first one.
            filters.Name.Value = "Anad";
            firms.GetItemsCommand.Execute(null);
            Assert.Equal(new[] { "5321112233", "5334445566" }, firms.Items.Single().Contacts.Select(c => c.Phone));
            // The name filter is cleared so that only the phone fragment "216" applies, and it
            // matches only Marmara's number.
            filters.Name.Value = null;
            filters.Phone.Value = "216";
            firms.GetItemsCommand.Execute(null);
            Assert.Equal("Marmara Toptan", firms.Items.Single().Name);
        }

        [Fact]
        public void ACompletedPurchasingOrderHasTaxedDiscountedTotalsAPaymentPlanAndBringsItsGoodsIntoStock()
        {
            GiveAccount("BD_K");
            var hub = GetService<PurchasingService>();
            var firm = NewFirm("Anadolu Gıda", "5321112233");
            var flour = NewProduct("Un", 10, 20);
            var order = NewOrder(hub, firm);

            var line = AddLine(order, flour, 5);
            line.DiscountAmount = 1;
            order.DiscountRate = 10;
            // 4 charged units of 10 plus 20% tax is 48; 10% off the order leaves 43.20.
            Assert.Equal(48m, line.TotalPrice);
            Assert.Equal(43.2m, order.TotalPrice);
            // Tax on the 40 charged is 8; taking the 10% order discount off it leaves 7.2.
            Assert.Equal(7.2m, order.TotalTax);
            // PlanAmount starts at the unplanned rest of the total.
            Assert.Equal(43.2m, order.PlanAmount);
            // The 10 % is taken again, not added onto, when a line changes.
            line.Amount = 6;
            Assert.Equal(54m, order.TotalPrice);
            line.Amount = 5;
            Assert.Equal(43.2m, order.TotalPrice);

            // A plan of 20 leaves 23.2 unplanned, so completion stays disabled. The second add
            // uses PlanAmount, which has moved to that 23.2 rest, as the stored plans confirm.
            order.PlanAmount = 20;
            order.AddPaymentPlanCommand.Execute(null);
            Assert.False(order.CompleteOrderEnabled);
            order.AddPaymentPlanCommand.Execute(null);
            Assert.True(order.CompleteOrderEnabled);
            order.CompleteOrderCommand.Execute(null);

            Assert.Contains("Sipariş Tamamlandı", Client.Messages);
            var stored = DataSource.PurchasingOrders.GetItems().Single();
            Assert.Equal(OrderStatus.Completed, stored.Status);
            Assert.True(stored.OrderNo > 0);
            Assert.Equal(firm.Id, stored.FirmId);
            Assert.Equal(new[] { 20m, 23.2m }, stored.PaymentPlans.Select(p => p.Amount));
            // Stock rises by all 5 units, including the one taken off the price as a discount.
            Assert.Equal(5m, GetService<StockService>().GetStockAmount(flour));
        }

        [Fact]
        public void APurchasingReturnTakesAtMostTheBoughtAmountOutOfStock()
        {
            GiveAccount("BD_K");
            var hub = GetService<PurchasingService>();
            var firm = NewFirm("Anadolu Gıda", "5321112233");
            var flour = NewProduct("Un", 10, 0);
            // Buys 5 units at 10 with no tax, paid by a single plan of 50.
            var bought = CompletedOrder(hub, firm, flour, 5, 50);

            var ret = NewReturn(hub, bought);
            var line = (ReturnOrderItemService)ret.OrderItems.First();
            // A return line starts at zero, and ReturnAll sets it to the full bought amount of 5.
            Assert.Equal(0m, line.Amount);
            line.ReturnAllCommand.Execute(null);
            Assert.Equal(5m, line.Amount);
            // At the bought amount the plus button is off, and an amount over it disables
            // completion.
            Assert.False(line.PlusQuantityEnabled);
            line.Amount = 6;
            Assert.False(ret.CompleteOrderEnabled);
            line.Amount = 2;
            ret.CompleteOrderCommand.Execute(null);

            var stored = DataSource.PurchasingReturnOrders.GetItems().Single();
            Assert.Equal(OrderStatus.Completed, stored.Status);
            // The return records the purchase's order number as text in BillNo.
            Assert.Equal(bought.OrderNo.ToString(), stored.BillNo);
            Assert.Equal(firm.Id, stored.FirmId);
            // Returning 2 of the 5 bought leaves 3 in stock.
            Assert.Equal(3m, GetService<StockService>().GetStockAmount(flour));

            // A second return of the same order takes at most what the first left.
            ret = NewReturn(hub, bought);
            line = (ReturnOrderItemService)ret.OrderItems.First();
            line.Amount = 4;
            Assert.False(ret.CompleteOrderEnabled);
            // ReturnAll now gives only the 3 not yet returned.
            line.ReturnAllCommand.Execute(null);
            Assert.Equal(3m, line.Amount);
            Assert.True(ret.CompleteOrderEnabled);
        }

        /// <summary>
        /// Opens a return form and searches its orders by the purchase's order number. Single
        /// throws unless exactly one order matches.
        /// </summary>
        private CanceledOrderService NewReturn(PurchasingService hub, PurchasingOrder bought)
        {
            hub.ReturnOrderCollection.AddItemCommand.Execute(null);
            var ret = (CanceledOrderService)Client.OpenedWindows.Last();
            ret.Orders.SearchText = bought.OrderNo.ToString();
            ret.Orders.SelectedItem = ret.Orders.Items.Cast<PurchasingOrder>().Single();
            return ret;
        }

        [Fact]
        public void APurchasingPaymentTicksAFirmsPlansInOrderSplitsTheLastAndMarksPaidOrders()
        {
            GiveAccount("BD_K");
            var hub = GetService<PurchasingService>();
            var firm = NewFirm("Anadolu Gıda", "5321112233");
            var flour = NewProduct("Un", 100, 0);
            // One order totalling 100, with plans of 60 and 40.
            CompletedOrder(hub, firm, flour, 1, 60, 40);

            var payment = GetService<PurchasingPaymentService>();
            payment.CreateNewItem();
            // The firm search matches a full phone number and also a fragment of it.
            payment.Firms.SearchText = "5321112233";
            Assert.Single(payment.Firms.Items);
            payment.Firms.SearchText = "532";
            payment.Firm = payment.Firms.Items.Cast<Firm>().Single();
            Assert.Equal(2, payment.PaymentPlans.Count);
            // Debit is the sum of the firm's unpaid plans: 60 + 40.
            Assert.Equal(100m, payment.Debit);
            // A plan ticked by hand adds its amount to the payment, and unticking takes it off.
            payment.PaymentPlans[1].Paid = true;
            Assert.Equal(40m, payment.Amount);
            payment.PaymentPlans[1].Paid = false;
            Assert.Equal(0m, payment.Amount);
            // This calculation is thrown away when the firm is chosen again just below.
            payment.Amount = 70;
            payment.CalculatePaymentCommand.Execute(null);
            // Choosing the firm again starts afresh: its plans are unticked and nothing is to pay.
            payment.Firm = firm;
            Assert.Equal((0m, false), (payment.Amount, payment.CanBePaid));
            payment.Amount = 70;
            payment.CalculatePaymentCommand.Execute(null);
            // Paying 70 ticks the 60 plan, splits the 40 plan into a paid 10 and an unpaid 30, and
            // keeps the order Completed. 30 is then left as the payment's debit.
            payment.PayCommand.Execute(null);

            var order = DataSource.PurchasingOrders.GetItems().Single();
            Assert.Equal(OrderStatus.Completed, order.Status);
            Assert.Equal(new[] { 60m, 10m, 30m }, order.PaymentPlans.Select(p => p.Amount));
            Assert.Equal(new[] { true, true, false }, order.PaymentPlans.Select(p => p.Paid));
            Assert.Equal(30m, DataSource.PurchasingPayments.GetItems().Single().Debit);

            payment = GetService<PurchasingPaymentService>();
            payment.CreateNewItem();
            payment.Firm = firm;
            // The second payment of 30 covers the last unpaid plan, and only then does the order
            // become Paid.
            payment.Amount = 30;
            payment.CalculatePaymentCommand.Execute(null);
            payment.PayCommand.Execute(null);
            Assert.Equal(OrderStatus.Paid, DataSource.PurchasingOrders.GetItems().Single().Status);
        }

        [Fact]
        public void ABasicDebitAccountIsConfirmedPaidWithItsDateAndThenCannotBeDeleted()
        {
            GiveAccount("BD_K");
            var accounts = GetService<FinanceService>().BasicDebitAccountCollection;
            accounts.AddItemCommand.Execute(null);
            var form = (BasicDebitAccountService)Client.OpenedWindows.Last();
            form.Description = "Elektrik";
            form.Date = new DateTime(2024, 3, 1);
            form.Amount = 250;
            form.SaveCommand.Execute(null);

            accounts.GetItemsCommand.Execute(null);
            accounts.SelectedItem = accounts.Items.Single();
            Assert.True(accounts.CanBeDeletedItem);
            accounts.EditItemCommand.Execute(null);
            form = (BasicDebitAccountService)Client.OpenedWindows.Last();
            // Captured before confirming so the stored PaidDate can be checked to fall within the
            // confirm call.
            DateTime before = DateTime.Now;
            form.ConfirmCommand.Execute(null);

            var stored = DataSource.BasicDebitAccounts.GetItems().Single();
            Assert.True(stored.Paid);
            Assert.InRange(stored.PaidDate.Value, before, DateTime.Now);
            Assert.False(form.CanBeDeletedItem);
            accounts.SelectedItem = stored;
            Assert.False(accounts.CanBeDeletedItem);
            // Deleting a paid account leaves it stored; the count stays at one.
            accounts.DeleteItemCommand.Execute(null);
            Assert.Single(DataSource.BasicDebitAccounts.GetItems());
        }

        [Fact]
        public void ThePurchasingAndFinanceHubsListTheirCollectionsByFirm()
        {
            GiveAccount("BD_K");
            var hub = GetService<PurchasingService>();
            var anadolu = NewFirm("Anadolu Gıda", "5321112233");
            var marmara = NewFirm("Marmara Toptan", "2164445566");
            var flour = NewProduct("Un", 10, 0);
            CompletedOrder(hub, anadolu, flour, 1, 10);
            CompletedOrder(hub, marmara, flour, 2, 20);
            // Debit accounts are saved directly, each tied to one firm, for the firm filter to
            // pick between.
            DataSource.BasicDebitAccounts.Add(new BasicDebitAccount { Firm = anadolu, Description = "Kira", Date = DateTime.Today, Amount = 5 });
            DataSource.BasicDebitAccounts.Add(new BasicDebitAccount { Firm = marmara, Description = "Su", Date = DateTime.Today, Amount = 7 });
            DataSource.SaveChanges();
            var finance = GetService<FinanceService>();
            Assert.True(hub.Enabled);
            Assert.True(finance.Enabled);

            var orders = hub.OrderCollection;
            var orderFilters = (PurchasingOrderFilters)orders.FilterContext;
            // FirmSource offers both saved firms.
            Assert.Equal(2, orderFilters.FirmSource.Count);
            orderFilters.Firm.Value = marmara;
            orders.GetItemsCommand.Execute(null);
            // Marmara's order is 2 units at 10 with no tax.
            Assert.Equal(20m, orders.Items.Single().TotalPrice);
            // The status filter is combined with the firm filter, so Marmara has no canceled
            // orders to list.
            orderFilters.Status.Value = OrderStatus.Canceled;
            orders.GetItemsCommand.Execute(null);
            Assert.Equal(0, orders.Count);

            var debits = finance.BasicDebitAccountCollection;
            ((BasicDebitAccountFilters)debits.FilterContext).Firm.Value = anadolu;
            // With the debit list filtered to Anadolu, only its "Kira" entry is listed.
            debits.GetItemsCommand.Execute(null);
            Assert.Equal("Kira", debits.Items.Single().Description);
        }
    }
}
