/*
 * Drives the sales screens end to end through their services: the point-of-sale order window,
 * sales returns, customers, customer payments, sales cards and campaigns. Every test calls
 * GiveAccount first. Each window is reached by running a collection's AddItemCommand or
 * EditItemCommand and taking the last entry of Client.OpenedWindows. Results are read back from
 * DataSource rather than only from the window. Stock is checked through the Stock helper, so
 * sales, cancellations and returns all show up as changes to one per-product sum. Campaign rules
 * read the clock from Client.Now, which the campaign tests set to an afternoon hour.
 */
using ERP.Model.Catalog;
using ERP.Model.Common.Forms;
using ERP.Model.Sales.Campaign;
using ERP.Service.Sales.Campaign;
using System;
using ERP.Model.Framework;
using ERP.Model.Sales;
using ERP.Model.Stock;
using ERP.Service.Catalog;
using ERP.Service.Sales;
using ERP.Service.Sales.Card;
using ERP.Model.Sales.Card;
using ERP.Tests.Service;
using System.Linq;
using Xunit;

namespace ERP.Tests.Sales
{
    /// <summary>
    /// The product fields hold the instances AddProducts stored. Later comparisons of order lines
    /// to them use both reference and Id.
    /// </summary>
    public class SalesTests : ServiceTestBase
    {
        /// <summary>
        /// Null until AddProducts runs. The tests compare order lines to these with == and read
        /// their Id for stock sums.
        /// </summary>
        private Product _tea;
        private Product _cheese;

        /// <summary>
        /// Tea: 10 a piece, 18% tax included, 5 in stock. Cheese: 100 a piece, 8% tax on top, 3 in
        /// stock.
        /// </summary>
        private void AddProducts()
        {
            // SalesPrice 10 already holds the 18% tax, so a 20 line carries 20 − 20 / 1.18 ≈ 3.05
            // of tax, the figure asserted later.
            _tea = new Product { Name = "Çay", Barcode = "8690001", SalesPrice = 10, QuantityType = new QuantityType { UpdateQuantity = true, IsInteger = true, DefaultValue = 1 }, Price = new Price { TaxType = new TaxType { Rate = 18 } } };
            // WithoutTax puts the 8% on top: one cheese totals 100 × 1.08 = 108, of which 8 is
            // tax.
            _cheese = new Product { Name = "Peynir", Barcode = "8690002", SalesPrice = 100, QuantityType = new QuantityType { UpdateQuantity = true, IsInteger = true, DefaultValue = 1 }, Price = new Price { TaxType = new TaxType { Rate = 8 }, WithoutTax = true } };
            DataSource.Products.Add(_tea);
            DataSource.Products.Add(_cheese);
            // Tea starts at 5 and cheese at 3, and every stock assertion below is measured from
            // these amounts.
            DataSource.StockItems.Add(new StockItem { Product = _tea, Amount = 5, Price = 6 });
            DataSource.StockItems.Add(new StockItem { Product = _cheese, Amount = 3, Price = 70 });
            DataSource.SaveChanges();
        }

        /// <summary>
        /// Relies on the add command appending the new order window last to Client.OpenedWindows.
        /// The cast fails if another window type ends up there.
        /// </summary>
        private SalesOrderService OpenSalesOrder()
        {
            GetService<SalesService>().OrderCollection.AddItemCommand.Execute(null);
            return (SalesOrderService)Client.OpenedWindows.Last();
        }

        private decimal Stock(Product product)
        {
            // Sums every stock item of the product, matched by Id. An item added later, as in the
            // return test, therefore counts too, and the result is the product's whole stock.
            return DataSource.StockItems.GetItems().Where(s => s.Product.Id == product.Id).Sum(s => s.Amount);
        }

        [Fact]
        public void APosSaleIsTotalledCompletedWithCashAndOnAccount()
        {
            GiveAccount("BD_K");
            AddProducts();
            var customer = new Customer { Name = "Ayşe", Surname = "Kaya", Phone = "5551112233" };
            DataSource.Customers.Add(customer);
            DataSource.SaveChanges();

            var pos = OpenSalesOrder();
            // A fresh POS window starts open with cash as its payment type, and the cash sale
            // below relies on that default.
            Assert.Equal(OrderStatus.OPEN, pos.Status);
            Assert.Equal(PaymentType.Cash, pos.PaymentType);

            // Picked by name in the product box: the product goes on the blank row.
            pos.Products.SearchText = "pey";
            // Single requires the search text to match exactly one product. Selecting it fills the
            // blank row, so the cheese becomes lines[0].
            pos.Products.SelectedItem = pos.Products.Items.Cast<Product>().Single();
            // By barcode, on the new blank row the screen selects; the same barcode read twice
            // adds one.
            pos.SelectedOrderItem = pos.EmptyOrderItem;
            // A barcode that hits a product is used at once: the tea goes onto the selected row,
            // and the search list stays empty.
            pos.Products.SearchText = "8690001";
            Assert.Empty(pos.Products.Items);
            // Selecting the new blank row again reads the same barcode a second time. The
            // assertions below expect the existing tea line to rise to 2 rather than a third line
            // appearing.
            pos.SelectedOrderItem = pos.EmptyOrderItem;
            Assert.Empty(pos.Products.Items);

            // Only lines with a product are counted; the screen's blank row has none.
            var lines = pos.OrderItems.Where(i => i.Product != null).ToList();
            Assert.Equal(2, lines.Count);
            Assert.Equal(2, lines[1].Amount);
            Assert.Equal(20, lines[1].TotalPrice);
            // Tea is tax-inclusive, so its tax is 20 − 20 / 1.18 = 3.05 rounded. The cheese line's
            // 108 holds 8 of tax, which gives the order's 3.05 + 8 = 11.05.
            Assert.Equal(3.05m, lines[1].TaxAmount);
            Assert.Equal(108, lines[0].TotalPrice);
            Assert.Equal(128, pos.TotalPrice);
            Assert.Equal(11.05m, pos.TotalTax);

            // SelectedDiscountRate 1 is expected to take 12.80 off the 128, and the fixed 5 comes
            // off after it: 128 − 12.80 − 5 = 110.20.
            pos.SelectedDiscountRate = 1;
            pos.FixDiscount = 5;
            Assert.Equal(128 - 12.80m - 5, pos.TotalPrice);

            // Completing a cash sale stores the order, one paid payment of the full total and the
            // stock decrease. It then moves the window on to a new order.
            pos.CompleteOrderCommand.Execute(null);

            var sold = DataSource.SalesOrders.GetItems().Single();
            Assert.Equal(OrderStatus.Completed, sold.Status);
            Assert.True(sold.OrderNo > 0);
            Assert.Equal(110.20m, sold.TotalPrice);
            var payment = DataSource.SalesPayments.GetItems().Single();
            Assert.True(payment.Paid);
            Assert.Equal(110.20m, payment.Amount);
            // Tea 5 − 2 = 3 and cheese 3 − 1 = 2.
            Assert.Equal(3, Stock(_tea));
            Assert.Equal(2, Stock(_cheese));
            // The window no longer holds the stored order but a new one, which the on-account sale
            // below uses.
            Assert.NotSame(sold, pos.CurrentItem);
            Assert.True(pos.IsNew);

            // On account: needs a customer, who then owes the order.
            pos.PaymentType = PaymentType.Account;
            // Giving the blank row a product turns it into a real line, and a new blank row
            // appears. That blank row, once selected, cannot be removed.
            pos.EmptyOrderItem.Product = _tea;
            pos.SelectedOrderItem = pos.EmptyOrderItem;
            Assert.False(pos.RemoveItemEnabled);
            pos.EmptyOrderItem.Product = _cheese;
            // Removing the tea leaves only the cheese at 108. Completion stays disabled until a
            // customer is chosen, because an on-account order needs one.
            pos.SelectedOrderItem = pos.OrderItems.First(i => i.Product == _tea);
            Assert.True(pos.RemoveItemEnabled);
            pos.RemoveItemCommand.Execute(null);
            Assert.False(pos.CompleteOrderEnabled);
            // Searching by part of the phone finds the customer stored above.
            pos.Customers.SearchText = "555";
            pos.Customer = (Customer)pos.Customers.Items[0];
            pos.CompleteOrderCommand.Execute(null);

            // An on-account order is stored as PackageOut with no payment record, so SalesPayments
            // still holds only the cash sale's one.
            var owed = DataSource.SalesOrders.GetItems().Single(o => o.Id != sold.Id);
            Assert.Equal(OrderStatus.PackageOut, owed.Status);
            Assert.Single(DataSource.SalesPayments.GetItems());
            // A new PaymentService with the customer selected shows the open debt, here the 108 of
            // the cheese order.
            var payments = GetService<PaymentService>();
            payments.CreateNewItem();
            payments.SelectedCustomer = customer;
            Assert.Equal(108, owed.TotalPrice);
            Assert.Equal(customer.Id, owed.CustomerId);
            Assert.Equal(108, payments.Debit);

            // A product saved from its window without its unit is read on the POS: one of it at its price.
            GetService<CatalogService>().ProductCollection.AddItemCommand.Execute(null);
            // Only name, barcode, price and tax rate are filled in the form. The POS line below
            // must still come out at amount 1 and a total of 3.
            var salt = (ProductService)Client.OpenedWindows.Last();
            salt.Name = "Tuz";
            salt.Barcode = "8690003";
            salt.SalesPrice = 3;
            salt.TaxRate = 8;
            salt.SaveCommand.Execute(null);
            pos.SelectedOrderItem = pos.EmptyOrderItem;
            pos.Products.SearchText = "8690003";
            Assert.Empty(pos.Products.Items);
            // Single works because the earlier completion reset the window, so the salt line is
            // the only one with a product.
            var saltLine = pos.OrderItems.Single(i => i.Product != null);
            Assert.Equal(1, saltLine.Amount);
            Assert.Equal(3, pos.TotalPrice);
            pos.CompleteOrderCommand.Execute(null);
            // The third stored order is picked by excluding the two earlier Ids.
            Assert.Equal(3, DataSource.SalesOrders.GetItems().Single(o => o.Id != sold.Id && o.Id != owed.Id).TotalPrice);
        }

        [Fact]
        public void AnOrderIsCancelledAndAKeptDraftIsTakenUpAgain()
        {
            GiveAccount("BD_K");
            AddProducts();
            var pos = OpenSalesOrder();
            pos.EmptyOrderItem.Product = _tea;
            // Held by reference, so the same instance can be expected back in the draft list and
            // again after reopening.
            var draft = pos.CurrentItem;

            // Kept, and a new order started in the same window.
            pos.KeepOrderCommand.Execute(null);
            // Keeping an order leaves the window open and switches it to a new order, while the
            // draft waits in DraftOrderList.
            Assert.DoesNotContain(pos.Id, Client.ClosedDialogs);
            Assert.True(pos.IsNew);
            Assert.Same(draft, pos.DraftOrderList.Single());
            pos.EmptyOrderItem.Product = _cheese;
            // Cancelling stores the order as Canceled instead of dropping it. The window still
            // shows the order, now read-only.
            pos.CancelOrderCommand.Execute(null);
            var cancelled = pos.CurrentItem;
            Assert.Equal(OrderStatus.Canceled, DataSource.SalesOrders.GetItems().Single(o => o.Id == cancelled.Id).Status);
            Assert.False(pos.IsEditable);
            // The cancelled cheese never left stock, which is still 3.
            Assert.Equal(3, Stock(_cheese));

            // ChangeOrderCommand takes the draft as its parameter, puts that instance back on
            // screen and removes it from the draft list. The tea line's 10 is still there.
            pos.ChangeOrderCommand.Execute(draft);
            Assert.Same(draft, pos.CurrentItem);
            Assert.Empty(pos.DraftOrderList);
            Assert.Equal(10, pos.TotalPrice);
            pos.CompleteOrderCommand.Execute(null);
            Assert.Equal(OrderStatus.Completed, draft.Status);
            // Only this completion takes tea from stock (5 − 1 = 4); keeping the draft took none.
            Assert.Equal(4, Stock(_tea));
        }

        /// <summary>
        /// Opens a return window and keys in the sold order's number as BillNo. The tests then
        /// expect the order's lines to be loaded, one per sold product.
        /// </summary>
        private SalesReturnOrderService OpenReturn(int orderNo)
        {
            GetService<SalesService>().ReturnOrderCollection.AddItemCommand.Execute(null);
            var salesReturn = (SalesReturnOrderService)Client.OpenedWindows.Last();
            salesReturn.BillNo = orderNo.ToString();
            return salesReturn;
        }

        [Fact]
        public void ACompletedOrdersLinesAreReturnedUpToTheSoldAmountIntoStock()
        {
            GiveAccount("BD_K");
            AddProducts();
            var pos = OpenSalesOrder();
            pos.EmptyOrderItem.Product = _tea;
            // PlusQuantity raises the tea line to 2, and the fixed 5 off means 20 − 5 = 15 was
            // paid for the two.
            pos.OrderItems.First().PlusQuantityCommand.Execute(null);
            pos.FixDiscount = 5;
            pos.CompleteOrderCommand.Execute(null);
            var sold = DataSource.SalesOrders.GetItems().Single();
            Assert.Equal(3, Stock(_tea));

            var salesReturn = OpenReturn(sold.OrderNo);
            // SalesOrderAmount is how much of the sold line can still be returned, here the 2
            // sold.
            var line = (ReturnOrderItemService)salesReturn.OrderItems.Single();
            Assert.Equal(2, line.SalesOrderAmount);
            // Asking for more than was sold disables completion; 1 is within range.
            line.Amount = 3;
            Assert.False(salesReturn.CompleteOrderEnabled);
            line.Amount = 1;
            // What was paid: 15.00 for the two.
            Assert.Equal(7.50m, salesReturn.TotalPrice);
            salesReturn.CompleteOrderCommand.Execute(null);
            Assert.Equal(OrderStatus.Completed, DataSource.SalesReturnOrders.GetItems().Single().Status);
            // The returned piece goes back into stock: 3 + 1 = 4.
            Assert.Equal(4, Stock(_tea));

            // A second return of the order finds only what the first one left.
            line = (ReturnOrderItemService)OpenReturn(sold.OrderNo).OrderItems.Single();
            // The first return's piece is subtracted, leaving 2 − 1 = 1 to return.
            Assert.Equal(1, line.SalesOrderAmount);
            // ReturnAll takes the whole remaining 1. After that PlusQuantity is disabled, since
            // nothing more can be returned.
            line.ReturnAllCommand.Execute(null);
            Assert.False(line.PlusQuantityEnabled);
            ((SalesReturnOrderService)line.OrderService).CompleteOrderCommand.Execute(null);
            // 4 + 1 = 5, the starting stock.
            Assert.Equal(5, Stock(_tea));

            // Sold from two stock items and returned one at a time: a return books nothing on an
            // item that earlier returns already filled.
            DataSource.StockItems.Add(new StockItem { Product = _tea, Amount = 1, Price = 6 });
            DataSource.SaveChanges();
            pos = OpenSalesOrder();
            pos.EmptyOrderItem.Product = _tea;
            // Total tea stock is now 5 + 1 = 6, so this sale of 6 takes it to 0 and draws on both
            // stock items.
            pos.OrderItems.First().Amount = 6;
            pos.CompleteOrderCommand.Execute(null);
            int orderNo = DataSource.SalesOrders.GetItems().Single(o => o.Id != sold.Id).OrderNo;
            // Three single-piece returns, each in a new window on the same order number, bring
            // stock from 0 to 3.
            for (int i = 0; i < 3; i++)
            {
                line = (ReturnOrderItemService)OpenReturn(orderNo).OrderItems.Single();
                line.Amount = 1;
                ((SalesReturnOrderService)line.OrderService).CompleteOrderCommand.Execute(null);
            }
            Assert.Equal(3, Stock(_tea));
            // Every stock transaction must have a positive amount, so no return may write an empty
            // or negative booking.
            Assert.DoesNotContain(DataSource.Transactions.GetItems(), t => t.Amount <= 0);
        }

        /// <summary>
        /// Fills a new customer form and saves it. The form is returned even when saving was
        /// refused, so callers check Client.ClosedDialogs to see whether it went through.
        /// </summary>
        private CustomerService NewCustomer(CustomerCollectionService customers, string name, string surname, string phone)
        {
            customers.AddItemCommand.Execute(null);
            var form = (CustomerService)Client.OpenedWindows.Last();
            form.Name = name;
            form.Surname = surname;
            form.Phone = phone;
            form.SaveCommand.Execute(null);
            return form;
        }

        [Fact]
        public void CustomersNeedNameSurnameAndAUniquePhoneAndAreNotDeletedWithOrders()
        {
            GiveAccount("BD_K");
            var customers = GetService<SalesService>().CustomerCollection;
            // A null phone blocks saving: the dialog stays open with an error on Phone.
            var form = NewCustomer(customers, "Ali", "Demir", null);
            Assert.DoesNotContain(form.Id, Client.ClosedDialogs);
            Assert.NotEmpty(form.GetErrors("Phone"));
            form.Phone = "5551112233";
            form.SaveCommand.Execute(null);
            // Once the phone is given, the same form saves and closes.
            Assert.Contains(form.Id, Client.ClosedDialogs);

            // A second customer with the same phone is refused with the error text the test
            // expects, and the store keeps one customer.
            var twin = NewCustomer(customers, "Veli", "Demir", "5551112233");
            Assert.DoesNotContain(twin.Id, Client.ClosedDialogs);
            Assert.Equal("Aynı telefon numarasına sahip müşteri kaydı bulunmaktadır!", twin.GetErrors("Phone").Cast<string>().Single());
            Assert.Single(DataSource.Customers.GetItems());

            // The collection must be loaded before its single item can be selected for editing.
            customers.GetItemsCommand.Execute(null);
            customers.SelectedItem = customers.Items.Single();
            customers.EditItemCommand.Execute(null);
            var edit = (CustomerService)Client.OpenedWindows.Last();
            edit.Address = "İzmir";
            edit.SaveCommand.Execute(null);
            // The address edit is written through to the store.
            Assert.Equal("İzmir", DataSource.Customers.GetItems().Single().Address);

            // A completed order for this customer is added straight to the store.
            DataSource.SalesOrders.Add(new SalesOrder { Customer = customers.SelectedItem, Status = OrderStatus.Completed });
            DataSource.SaveChanges();
            customers.SelectedItem = customers.Items.Single();
            // A customer with orders reports that it cannot be deleted. The delete command then
            // does nothing: no message appears and the customer remains.
            Assert.False(customers.CanBeDeletedItem);
            customers.DeleteItemCommand.Execute(null);
            Assert.Empty(Client.Messages);
            Assert.Single(DataSource.Customers.GetItems());
        }

        /// <summary>
        /// Completes a one-line on-account order in a fresh POS window. The customer is set
        /// directly, because on-account completion needs one.
        /// </summary>
        private void SellOnAccount(Customer customer, Product product)
        {
            var pos = OpenSalesOrder();
            pos.PaymentType = PaymentType.Account;
            pos.Customer = customer;
            pos.EmptyOrderItem.Product = product;
            pos.CompleteOrderCommand.Execute(null);
        }

        /// <summary>
        /// Opens a payment window, finds the customer by phone and passes the first hit to
        /// CustomerChanged. The tests then expect that customer's open orders in Orders.
        /// </summary>
        private PaymentService OpenPayment(Customer customer)
        {
            GetService<SalesService>().PaymentCollection.AddItemCommand.Execute(null);
            var payment = (PaymentService)Client.OpenedWindows.Last();
            payment.Customers.SearchText = customer.Phone;
            payment.CustomerChanged(payment.Customers.Items[0]);
            return payment;
        }

        [Fact]
        public void ACustomerPaymentIsSpreadOverTheOpenDebtsAndKeepsItsDetails()
        {
            GiveAccount("BD_K");
            AddProducts();
            var customer = new Customer { Name = "Ayşe", Surname = "Kaya", Phone = "5551112233" };
            DataSource.Customers.Add(customer);
            DataSource.SaveChanges();
            // Two on-account orders, cheese at 108 and tea at 10, both left open as debt.
            SellOnAccount(customer, _cheese);
            SellOnAccount(customer, _tea);
            GetService<SalesService>().PaymentCollection.AddItemCommand.Execute(null);
            // Calculating before a customer is chosen spreads nothing.
            ((PaymentService)Client.OpenedWindows.Last()).CalculatePaymentCommand.Execute(null);

            var payment = OpenPayment(customer);
            // The test does not fix the order of Orders, so totals are sorted before comparing.
            // Debit is their sum: 118.
            Assert.Equal(new decimal[] { 10, 108 }, payment.Orders.Select(o => o.TotalPrice).OrderBy(p => p));
            Assert.Equal(118, payment.Debit);
            var first = payment.Orders[0];
            var second = payment.Orders[1];
            // Paying one order's total plus 4 covers that order first and puts the 4 on the other.
            // With the 10 order first, 14 splits as 10 and 4.
            payment.Amount = first.TotalPrice + 4;
            payment.CalculatePaymentCommand.Execute(null);
            Assert.Equal(new[] { first.TotalPrice, 4 }, payment.PaymentDetails.Select(d => d.Amount));
            // The fully covered order becomes Paid, and the partly covered one stays PackageOut.
            payment.PayCommand.Execute(null);
            Assert.Equal(OrderStatus.Paid, DataSource.SalesOrders.GetItems().Single(o => o.Id == first.Id).Status);
            Assert.Equal(OrderStatus.PackageOut, DataSource.SalesOrders.GetItems().Single(o => o.Id == second.Id).Status);

            // Reopening the stored payment from the list shows its details in the same order.
            // Saving it unchanged keeps each detail's SalesOrderId.
            var list = GetService<SalesService>().PaymentCollection;
            list.GetItemsCommand.Execute(null);
            list.SelectedItem = list.Items.Single();
            list.EditItemCommand.Execute(null);
            var stored = (PaymentService)Client.OpenedWindows.Last();
            Assert.Equal(new[] { first.Id, second.Id }, stored.PaymentDetails.Select(d => d.Order.Id));
            stored.SaveCommand.Execute(null);
            Assert.Equal(new[] { first.Id, second.Id }, DataSource.SalesPayments.GetItems().Single().PaymentDetails.Select(d => d.SalesOrderId));

            // The debit left is the second order less the 4 already put on it, for example 108 − 4
            // = 104 when the second is the cheese.
            Assert.Equal(second.TotalPrice - 4, OpenPayment(customer).Debit);
        }

        /// <summary>
        /// Fills and saves a card form. As with NewCustomer, the caller checks ClosedDialogs to
        /// tell whether the save was refused.
        /// </summary>
        private CardService NewCard(SalesCardService cards, string cardNo, string identityNo, Customer customer)
        {
            cards.CardCollection.AddItemCommand.Execute(null);
            var form = (CardService)Client.OpenedWindows.Last();
            form.CardNo = cardNo;
            form.IdentityNo = identityNo;
            form.Customer = customer;
            form.SaveCommand.Execute(null);
            return form;
        }

        [Fact]
        public void ASalesCardIsChargedPaysAnOrderAndChangesItsNumberWithAReason()
        {
            GiveAccount("BD_K", "SalesCardOperation");
            AddProducts();
            var customer = new Customer { Name = "Ayşe", Surname = "Kaya", Phone = "5551112233" };
            DataSource.Customers.Add(customer);
            DataSource.SaveChanges();
            var cards = GetService<SalesCardService>();
            Assert.True(cards.Enabled);
            // The first card saves. A second with the same card number and a third with the same
            // identity number are both refused, leaving one card.
            Assert.Contains(NewCard(cards, "K1", "111", customer).Id, Client.ClosedDialogs);
            Assert.DoesNotContain(NewCard(cards, "K1", "222", null).Id, Client.ClosedDialogs);
            Assert.DoesNotContain(NewCard(cards, "K2", "111", null).Id, Client.ClosedDialogs);
            Assert.Single(DataSource.SalesCards.GetItems());

            cards.CardCollection.GetItemsCommand.Execute(null);
            cards.CardCollection.SelectedItem = cards.CardCollection.Items.Single();
            cards.CardCollection.EditItemCommand.Execute(null);
            var form = (CardService)Client.OpenedWindows.Last();
            // Charging opens its own window, and the 50 saved there shows at once on the card
            // form's Balance.
            form.CardChargeCommand.Execute(null);
            var charge = (CardChargeService)Client.OpenedWindows.Last();
            charge.Amount = 50;
            charge.SaveCommand.Execute(null);
            Assert.Equal(50, form.Balance);

            var pos = OpenSalesOrder();
            pos.PaymentType = PaymentType.Card;
            pos.EmptyOrderItem.Product = _cheese;
            // The lower-case search finds card K1 and brings its customer onto the order. The
            // candidate list is then null.
            pos.Cards.SearchText = "k1";
            Assert.Null(pos.Cards.Items);
            Assert.Equal(customer.Id, pos.Customer.Id);
            // The 108 cheese exceeds the balance of 50, so completion is disabled.
            Assert.True(pos.InsufficientBalance);
            Assert.False(pos.CompleteOrderEnabled);
            pos.SelectedOrderItem = pos.OrderItems.First();
            pos.RemoveItemCommand.Execute(null);
            // With only the tea at 10 on the order, the card pays, and its payment transaction
            // leaves 50 − 10 = 40.
            pos.EmptyOrderItem.Product = _tea;
            pos.CompleteOrderCommand.Execute(null);
            var paid = DataSource.SalesCardTransactions.GetItems().OrderBy(t => t.Id).Last();
            Assert.Equal(TransactionType.Payment, paid.Type);
            Assert.Equal(40, paid.CurrentBalance);

            // A new card number without a ChangeReason is not saved, so the stored card keeps K1.
            form.CardNo = "K9";
            form.SaveCommand.Execute(null);
            Assert.Equal("K1", DataSource.SalesCards.GetItems().Single().CardNo);
            // With a reason given, the number changes, and one change log records the old number
            // and the reason.
            form.ChangeReason = "Kayboldu";
            form.SaveCommand.Execute(null);
            var card = DataSource.SalesCards.GetItems().Single();
            Assert.Equal("K9", card.CardNo);
            var log = card.ChangeLogs.Single();
            Assert.Equal("K1", log.ExCardNo);
            Assert.Equal("Kayboldu", log.ChangeReason);

            // Another customer on the card is a change, so closing asks first.
            var other = new Customer { Name = "Can", Surname = "Ak", Phone = "5554445566" };
            DataSource.Customers.Add(other);
            DataSource.SaveChanges();
            cards.CardCollection.EditItemCommand.Execute(null);
            form = (CardService)Client.OpenedWindows.Last();
            form.Customer = other;
            // Answering no to the question on closing keeps the form open.
            Client.ConfirmAnswer = false;
            form.CloseCommand.Execute(null);
            Assert.DoesNotContain(form.Id, Client.ClosedDialogs);
        }

        /// <summary>
        /// Creates and saves a campaign through its form. When fromHour is given, it adds one
        /// weekly time rule for the weekday of Client.Now, running from fromHour to toHour; the
        /// hours are carried as DateTime.MinValue plus hours. Without fromHour, toHour is ignored
        /// and the campaign has no time rule. A line discount, if given, is added as a discount
        /// condition. Returns the saved campaign.
        /// </summary>
        private SalesCampaign NewCampaign(string name, decimal rate, decimal amount, int? fromHour, int toHour, DiscountItem lineDiscount = null)
        {
            var campaigns = GetService<SalesService>().CampaignCollection;
            campaigns.AddItemCommand.Execute(null);
            var form = (SalesCampaignService)Client.OpenedWindows.Last();
            form.Name = name;
            form.DiscountRate = rate;
            form.DiscountAmount = amount;
            if (fromHour.HasValue)
            {
                form.AddDateTimeConditionCommand.Execute(null);
                var rule = form.DateTimeConditions.Single();
                rule.DatePeriod = DatePeriod.Weekly;
                // Single fails if the weekday table lacks the current weekday or holds it twice.
                rule.Days.Add(DataSource.DatePeriodWeekDays.Single(d => d.Value == Client.Now.Value.DayOfWeek));
                rule.FullDay = false;
                rule.StartTime = DateTime.MinValue.AddHours(fromHour.Value);
                rule.EndTime = DateTime.MinValue.AddHours(toHour);
            }
            if (lineDiscount != null)
            {
                form.DiscountConditions.Add(lineDiscount);
            }
            form.SaveCommand.Execute(null);
            return form.CurrentItem;
        }

        [Fact]
        public void TheBestCampaignValidNowIsOfferedAndAppliedToAnOrder()
        {
            GiveAccount("BD_K", "CampaignManagement");
            // At 14:00 only the 13–15 rule and the campaign with no rule can apply; the 16–18 one
            // is out of hours.
            Client.Now = new DateTime(2026, 3, 4, 14, 0, 0);
            AddProducts();
            var afternoon = NewCampaign("Öğleden sonra", 10, 0, 13, 15);
            NewCampaign("Akşam", 0, 50, 16, 18);
            var always = NewCampaign("Her zaman", 0, 5, null, 0);
            Assert.Equal(DayOfWeek.Wednesday, DataSource.SalesCampaigns.GetItems().Single(c => c.Id == afternoon.Id).DateTimeConditions.Single().Days.Single());

            var pos = OpenSalesOrder();
            // Ids are sorted so the comparison does not depend on the order the manager returns.
            Assert.Equal(new[] { afternoon.Id, always.Id }, Client.CampaignManager.GetAvailableCampaigns(pos).Select(c => c.Id).OrderBy(i => i));
            pos.EmptyOrderItem.Product = _cheese;
            // On the 108 cheese, the 10% campaign takes 10.80, against the other's fixed 5. The
            // order gets the afternoon campaign: 108 − 10.80 = 97.20.
            Assert.Equal(afternoon.Id, pos.Discount.CampaignId);
            Assert.Equal(108 - 10.80m, pos.TotalPrice);
            pos.CompleteOrderCommand.Execute(null);
            // The chosen campaign is stored in the order's DiscountItem.
            Assert.Equal(afternoon.Id, DataSource.SalesOrders.GetItems().Single().DiscountItem.CampaignId);
        }

        [Fact]
        public void AWeekdayCampaignsLineDiscountAppliesOnThatWeekdayOnly()
        {
            GiveAccount("BD_K", "CampaignManagement");
            Client.Now = new DateTime(2026, 3, 4, 14, 0, 0);
            AddProducts();
            // A 0–23 rule on the current weekday, with 20% off the tea line and no order-level
            // discount.
            NewCampaign("Çarşamba çayı", 0, 0, 0, 23, new DiscountItem { ProductId = _tea.Id, DiscountRate = 20 });

            var wednesday = OpenSalesOrder();
            wednesday.EmptyOrderItem.Product = _tea;
            // 10 less 20% gives 8.
            Assert.Equal(8, wednesday.TotalPrice);

            // One day later the weekday no longer matches, so the tea stays at 10.
            Client.Now = Client.Now.Value.AddDays(1);
            var thursday = OpenSalesOrder();
            thursday.EmptyOrderItem.Product = _tea;
            Assert.Equal(10, thursday.TotalPrice);
        }

        [Fact]
        public void ACardPaymentThatTheStoredBalanceNoLongerCoversIsRolledBack()
        {
            GiveAccount("BD_K", "SalesCardOperation");
            AddProducts();
            // The card and its 50 balance are written straight to the store, without going through
            // the card screens.
            var card = new SalesCard { CardNo = "K1", IdentityNo = "111", Active = true };
            DataSource.SalesCards.Add(card);
            DataSource.SalesCardTransactions.Add(new SalesCardTransaction { Card = card, Type = TransactionType.Input, Amount = 50, CurrentBalance = 50 });
            DataSource.SaveChanges();

            var pos = OpenSalesOrder();
            pos.PaymentType = PaymentType.Card;
            pos.EmptyOrderItem.Product = _tea;
            pos.Cards.SearchText = "K1";
            // The 10 order is within the 50 balance, so completion is enabled.
            Assert.Null(pos.Cards.Items);
            Assert.True(pos.CompleteOrderEnabled);
            // Spent elsewhere meanwhile.
            DataSource.SalesCardTransactions.Add(new SalesCardTransaction { Card = card, Type = TransactionType.Payment, Amount = 45, Balance = 50, CurrentBalance = 5 });
            DataSource.SaveChanges();

            // The stored balance is now 5, and completion throws with the expected message.
            // Everything is undone: the order is still open with Id 0, no order or payment is
            // stored, and tea stock is still 5.
            Assert.Equal("Bakiye Yetersiz!", Assert.ThrowsAny<Exception>(() => pos.CompleteOrderCommand.Execute(null)).Message);
            Assert.Equal(OrderStatus.OPEN, pos.Status);
            Assert.Equal(0, pos.CurrentItem.Id);
            Assert.Empty(DataSource.SalesOrders.GetItems());
            Assert.Empty(DataSource.SalesPayments.GetItems());
            Assert.Equal(5, Stock(_tea));
        }
    }
}
