/*
 * Drives the sales, stock, finance, check and expiration report services end to end. Each test
 * creates products, customers and firms in the data source, then books purchases, sales, payments,
 * expenses and restaurant checks through the same screen services a user would, moving the host
 * clock to each event's time and putting it back afterwards. A report is then given a range and
 * time period, refreshed, and its totals, day buckets, groupings and comparison figures are
 * checked against values worked out by hand. The helpers share the product and customer fields
 * that StockTheShop fills, so it must run before Sell or any Row lookup that uses them.
 * WindowThread stands in for a UI thread so a test can check that two report calculations started
 * on it both finish.
 */
using ERP.Model.Catalog;
using ERP.Model.Framework;
using ERP.Model.Purchasing;
using ERP.Model.Sales;
using ERP.Model.Sales.Campaign;
using ERP.Model.Stock;
using ERP.Service.Finance;
using ERP.Service.Purchasing;
using ERP.Service.Raports;
using ERP.Service.Sales;
using ERP.Service.Stock;
using ERP.Tests.Service;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ERP.Tests.Raports
{
    /// <summary>
    /// The reports over orders, payments and stock stored through the services. The host's clock
    /// stands at Friday 15 March 2024 noon, so LastWeek runs from the 9th to the 16th in day
    /// buckets (the 13th is bucket 4) and its comparison period from the 2nd to the 9th.
    /// </summary>
    public class ReportTests : ServiceTestBase
    {
        /// <summary>
        /// The fixed clock that every helper returns to after moving it; the class summary's week
        /// and bucket arithmetic is derived from this noon.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2024, 3, 15, 12, 0, 0);
        /// <summary>
        /// Null until StockTheShop runs, so Sell calls and Row lookups that use these fields need
        /// it first.
        /// </summary>
        private Product _tea;
        private Product _sugar;
        private Customer _ayse;
        private Customer _mehmet;

        public ReportTests()
        {
            // Set before any test step, so services that read the clock see the fixed noon; each
            // helper that moves the clock puts it back to this value.
            Client.Now = Now;
        }

        /// <summary>
        /// Tea (10, İçecek) and sugar (25, Gıda), bought from Anadolu on the 1st at 4 and 15, and
        /// two customers.
        /// </summary>
        private void StockTheShop(string teaShelf = null, string sugarShelf = null, DateTime? bought = null)
        {
            _tea = NewProduct("Çay", 10, "İçecek");
            _sugar = NewProduct("Şeker", 25, "Gıda");
            _ayse = new Customer { Name = "Ayşe", Surname = "Kaya", Phone = "5551112233" };
            _mehmet = new Customer { Name = "Mehmet", Surname = "Demir", Phone = "5554445566" };
            DataSource.Customers.Add(_ayse);
            DataSource.Customers.Add(_mehmet);
            // The customers and the firm are saved first, so the firm is in the data source when
            // Purchase assigns it to an order.
            var firm = new Firm { Name = "Anadolu" };
            DataSource.Firms.Add(firm);
            DataSource.SaveChanges();
            // Unless bought is given, both purchases fall on the 1st. 20 tea at 4 and 10 sugar at
            // 15 cost 80 and 150, so the shop owes the firm 230, each part due on the purchase day
            // because no plans are passed. Shelf cells default to null.
            Purchase(bought ?? new DateTime(2024, 3, 1, 10, 0, 0), firm, new PurchasingOrderItem { Product = _tea, Amount = 20, Price = 4, ShelfCell = teaShelf });
            Purchase(bought ?? new DateTime(2024, 3, 1, 10, 0, 0), firm, new PurchasingOrderItem { Product = _sugar, Amount = 10, Price = 15, ShelfCell = sugarShelf });
        }

        private Product NewProduct(string name, decimal salesPrice, string category)
        {
            // Each call creates its own Category whose code and description are the given string,
            // so two products with the same category string get two separate categories. The
            // barcode is the name, and the list price equals the sales price with an empty tax
            // type.
            var product = new Product
            {
                Name = name,
                Barcode = name,
                SalesPrice = salesPrice,
                Category = new Category { Code = category, Description = category },
                QuantityType = new QuantityType { DefaultValue = 1, IsInteger = true },
                Price = new Price { ListPrice = salesPrice, TaxType = new TaxType() }
            };
            // The category is added before the product and both are saved; tests later reach the
            // category through _tea.Category.Id.
            DataSource.Categories.Add(product.Category);
            DataSource.Products.Add(product);
            DataSource.SaveChanges();
            return product;
        }

        /// <summary>
        /// A purchase through the purchasing screen, completed at date, which books its goods into
        /// stock. Its total is due on the day unless plans are given.
        /// </summary>
        private void Purchase(DateTime date, Firm firm, PurchasingOrderItem line, params PurchasingPaymentPlan[] plans)
        {
            // The clock is moved so that whatever the order reads from it is the purchase date. It
            // is put back to Now at the end, so a failing assertion in between leaves it moved.
            Client.Now = date;
            // AddItemCommand opens an order window and the cast takes the last opened window, so
            // this relies on the command appending exactly one window at the end.
            GetService<PurchasingService>().OrderCollection.AddItemCommand.Execute(null);
            var order = (PurchasingOrderService)Client.OpenedWindows.Last();
            order.Firm = firm;
            var item = (PurchasingOrderItemService)order.EmptyOrderItem;
            item.Product = line.Product;
            item.Amount = line.Amount;
            item.Price = line.Price;
            item.ExpirationDate = line.ExpirationDate;
            item.ShelfCell = line.ShelfCell;
            // With no plans, DefaultIfEmpty yields one plan for the full TotalPrice, due at
            // midnight of the purchase day. TotalPrice is read here, after the item is filled, so
            // 20 tea at 4 give a plan of 80. Given plans are added in their order through the same
            // PlanAmount and PlanDate fields.
            foreach (var plan in plans.DefaultIfEmpty(new PurchasingPaymentPlan { Amount = order.TotalPrice, Date = date.Date }))
            {
                order.PlanAmount = plan.Amount;
                order.PlanDate = plan.Date;
                order.AddPaymentPlanCommand.Execute(null);
            }
            // Completing books the goods into stock; the assertion stops the test at once if the
            // order did not reach Completed.
            order.CompleteOrderCommand.Execute(null);
            Assert.Equal(OrderStatus.Completed, order.Status);
            Client.Now = Now;
        }

        /// <summary>
        /// A sale at the counter through the sales screen.
        /// </summary>
        private SalesOrder Sell(DateTime date, PaymentType paymentType, Customer customer, params (Product Product, decimal Amount)[] lines)
        {
            Client.Now = date;
            var sales = GetService<SalesOrderService>();
            sales.CreateNewItem();
            foreach (var line in lines)
            {
                // Selecting the empty row before filling it makes each pair a new order line; the
                // product is set before the amount.
                sales.SelectedOrderItem = sales.EmptyOrderItem;
                var item = (SalesOrderItemService)sales.SelectedOrderItem;
                item.Product = line.Product;
                item.Amount = line.Amount;
            }
            sales.Customer = customer;
            sales.PaymentType = paymentType;
            // CurrentItem is read before CompleteOrder and returned, so a test can match report
            // rows to this order's Id.
            SalesOrder order = sales.CurrentItem;
            sales.CompleteOrder();
            Client.Now = Now;
            return order;
        }

        /// <summary>
        /// Sets LastWeek with day buckets and returns the same report so it can be chained on
        /// GetService; per the class summary that gives seven buckets.
        /// </summary>
        private static T LastWeekByDay<T>(T report) where T : BaseReportService
        {
            report.DateTimeFilter = ReportDateTimeFilter.LastWeek;
            report.TimePeriod = ReportTimePeriod.Day;
            return report;
        }

        /// <summary>
        /// Picks the grouping by display name and looks up the detail row by the grouped entity's
        /// Id. K must be the type that grouping is built over (SalesOrder for customers,
        /// SalesOrderItem for categories) or the cast throws, and Single throws when no grouping or
        /// several match the name.
        /// </summary>
        private static SalesReportDetail Row<K>(SalesReportService report, string grouping, int id)
        {
            return ((GroupedReportResult<SalesReportDetail, K>)report.GroupedReports.Single(g => g.Name == grouping)).Results[id];
        }

        [Fact]
        public async Task TheSalesReportSumsTurnoverCostAndDiscountsPerDayPaymentTypeCampaignAndCustomerAgainstTheComparePeriod()
        {
            GiveAccount("BD_A", "CampaignManagement");
            StockTheShop();
            // The campaign covers the whole month and takes 10 percent off orders whose total
            // reaches 20.
            var campaign = new SalesCampaign { Name = "Bahar", IsActive = true, StartDate = new DateTime(2024, 3, 1), EndDate = new DateTime(2024, 3, 31), OrderTotalPriceLimit = 20, DiscountRate = 10 };
            DataSource.SalesCampaigns.Add(campaign);
            DataSource.SaveChanges();
            // On the 13th, 2 tea in cash (20), 1 sugar by POS (25) and 1 tea on account (10) give
            // 55 in bucket 4. The single tea on the 5th (10) falls only in the comparison period.
            Sell(new DateTime(2024, 3, 13, 10, 0, 0), PaymentType.Cash, _ayse, (_tea, 2));
            Sell(new DateTime(2024, 3, 13, 11, 0, 0), PaymentType.POS, _ayse, (_sugar, 1));
            Sell(new DateTime(2024, 3, 13, 12, 0, 0), PaymentType.Account, _mehmet, (_tea, 1));
            Sell(new DateTime(2024, 3, 5, 10, 0, 0), PaymentType.Cash, null, (_tea, 1));

            var report = LastWeekByDay(GetService<GeneralSalesReportService>());
            report.Compare = true;
            await report.Refresh();

            ReportResultSet giro = report.ResultSets.GetResultSetByReportParameter(ReportParameter.Giro);
            Assert.Equal(new decimal[] { 0, 0, 0, 0, 55, 0, 0 }, giro.Result);
            Assert.Equal(10, giro.AggregationComparePeriodResult);
            // Cost uses purchase prices: 3 tea at 4 plus 1 sugar at 15 is 27. Profit is 55 - 27 =
            // 28 and the rate is 28 × 100 / 55, so profit is taken before the discount.
            Assert.Equal(27, report.ResultSets.GetResultSetByReportParameter(ReportParameter.Cost).AggregationResult);
            Assert.Equal(28, report.ResultSets.GetResultSetByReportParameter(ReportParameter.Profit).AggregationResult);
            Assert.Equal(2800m / 55, report.ResultSets.GetResultSetByReportParameter(ReportParameter.ProfitRate).AggregationResult);
            // Only the 20 and 25 orders reach the campaign limit, the 20 one exactly, so the
            // discount is 2 + 2.5 = 4.5; the 10 order gets none.
            Assert.Equal(4.5m, report.ResultSets.GetResultSetByReportParameter(ReportParameter.Discount).AggregationResult);
            // Three lines, four units (2 + 1 + 1) and three orders; the comparison-period sale
            // adds to none of these.
            Assert.Equal(3, report.ResultSets.GetResultSetByReportParameter(ReportParameter.SalesOrderItems).AggregationResult);
            Assert.Equal(4, report.ResultSets.GetResultSetByReportParameter(ReportParameter.SalesOrderItemsAmount).AggregationResult);
            Assert.Equal(3, report.ResultSets.GetResultSetByReportParameter(ReportParameter.SalesOrders).AggregationResult);

            var giroByPayment = report.ResultsByPaymentType[ReportParameter.Giro].ToDictionary(r => r.Value, r => r.Result);
            Assert.Equal(20, giroByPayment[PaymentType.Cash]);
            Assert.Equal(25, giroByPayment[PaymentType.POS]);
            Assert.Equal(10, giroByPayment[PaymentType.Account]);
            // Orders without a campaign are grouped under their own label. Ordering by name makes
            // the check independent of the report's row order.
            Assert.Equal(new[] { ("Bahar", 2m), ("Kampanyasız Satış", 1m) }, report.ResultsByCampaign[ReportParameter.SalesOrders].Select(r => (r.Value.Name, r.Result)).OrderBy(r => r.Name));
            Assert.Equal(4.5m, report.ResultsByCampaign[ReportParameter.Discount].Single(r => r.Value.Id == campaign.Id).Result);

            // Both of Ayşe's orders had a campaign discount: her row sums them.
            SalesReportDetail ayse = Row<SalesOrder>(report, "Müşteri", _ayse.Id);
            Assert.Equal((45m, 4.5m, 2), (ayse.TotalGiro, ayse.TotalDiscount, ayse.OrderCount));
            // The drinks row holds 3 tea at 10 for 30 of giro, at a cost of 3 × 4 = 12, across two
            // orders.
            SalesReportDetail drinks = Row<SalesOrderItem>(report, "Kategori", _tea.Category.Id);
            Assert.Equal((30m, 3m, 12m, 2), (drinks.TotalGiro, drinks.OrderItemAmount, drinks.TotalCost, drinks.OrderCount));
        }

        [Fact]
        public async Task AFilterOnACategoryLeavesOnlyThatCategorysSales()
        {
            GiveAccount("BD_A");
            StockTheShop();
            // The first order mixes a tea line and a sugar line; the second is sugar only and
            // falls outside the filter.
            Sell(new DateTime(2024, 3, 13, 10, 0, 0), PaymentType.Cash, _ayse, (_tea, 2), (_sugar, 1));
            Sell(new DateTime(2024, 3, 14, 10, 0, 0), PaymentType.Cash, _mehmet, (_sugar, 1));
            var report = LastWeekByDay(GetService<GeneralSalesReportService>());
            await report.Refresh();

            report.SelectedGroupedReport = report.GroupedReports.Single(g => g.Name == "Kategori");
            report.SelectedReportDetail = Row<SalesOrderItem>(report, "Kategori", _tea.Category.Id);
            // The command filters by the selected row of the selected grouping. Its work is not
            // awaited here, so the test polls Loading for up to ten seconds before reading
            // results.
            report.AddFilterCommand.Execute(null);
            Assert.True(SpinWait.SpinUntil(() => !report.Loading, 10000));

            // Only the first order's 2 tea (20) remain, and that order counts once even though it
            // also held sugar.
            Assert.Equal(20, report.ResultSets.GetResultSetByReportParameter(ReportParameter.Giro).AggregationResult);
            Assert.Equal(1, report.ResultSets.GetResultSetByReportParameter(ReportParameter.SalesOrders).AggregationResult);
        }

        [Fact]
        public async Task TheStockReportValuesStockPerDayCategoryAndShelf()
        {
            GiveAccount("BD_A", "RayonManagement");
            // A scheme of 3 columns and 2 rows that the shelf cells refer to; StockTheShop's
            // SaveChanges stores it.
            DataSource.StockSchemes.Add(new StockScheme { Code = "R", Name = "Reyon", ColumnCount = 3, RowCount = 2 });
            // Buying on the 10th leaves bucket 0, the 9th, empty.
            StockTheShop("R-2-1", "R-1-2", new DateTime(2024, 3, 10, 10, 0, 0));
            Sell(new DateTime(2024, 3, 13, 10, 0, 0), PaymentType.Cash, null, (_tea, 3));

            var report = LastWeekByDay(GetService<GeneralStockReportService>());
            await report.Refresh();

            // 20 tea at 4 and 10 sugar at 15 from the 10th; 17 tea from the 13th.
            Assert.Equal(new decimal[] { 0, 230, 230, 230, 218, 218, 218 }, report.StockPriceResult.Result);
            // Amounts follow the same steps: 20 + 10 = 30 from the 10th, then 27 once the three
            // teas are sold.
            Assert.Equal(new decimal[] { 0, 30, 30, 30, 27, 27, 27 }, report.StockAmountResult.Result);
            // The last bucket values stock at sales prices: 17 × 10 + 10 × 25 = 420.
            Assert.Equal(420, report.PotentialGiroResult.Result[6]);
            // The single heat map puts cell "R-2-1" at [1, 0] and "R-1-2" at [0, 1], so the two
            // numbers of a cell code count from one and map to the first and second index.
            decimal[,] heat = report.RayonReportResults.Single().Result.Result;
            // A shelf cell holds its stock's value at the end of the range, as the Kategori row does.
            Assert.Equal((17 * 4, 10 * 15), (heat[1, 0], heat[0, 1]));
            var drinks = ((GroupedReportResult<StockReportDetail, StockItem>)report.GroupedReports.Single(g => g.Name == "Kategori")).Results[_tea.Category.Id];
            // Potential giro for drinks is 17 × 10 = 170.
            Assert.Equal((17m, 68m, 170m), (drinks.StockAmount, drinks.StockPrice, drinks.PotentialGiro));

            // A range that ends before the sale shows the stock as it was then.
            report.DateTimeFilter = ReportDateTimeFilter.Special;
            // The Special range from the 9th to the 12th yields three day buckets, so its end day
            // is excluded. The sale on the 13th falls after it and the stock stays at 30.
            report.StartDate = new DateTime(2024, 3, 9);
            report.EndDate = new DateTime(2024, 3, 12);
            await report.Refresh();
            Assert.Equal(new decimal[] { 0, 30, 30 }, report.StockAmountResult.Result);

            // Two calculations started on a window's thread: the second waits for the first
            // without holding the thread that the first needs to finish.
            Assert.True(new WindowThread().Run(() => Task.WhenAll(report.GetResult(), report.GetResult())));
            // The concurrent calls leave the same result as the single refresh above; Run returns
            // false, failing the assertion, if they have not both completed within ten seconds.
            Assert.Equal(new decimal[] { 0, 30, 30 }, report.StockAmountResult.Result);
        }

        /// <summary>
        /// A window's thread: what is posted to it runs on it, one at a time.
        /// </summary>
        private sealed class WindowThread : SynchronizationContext
        {
            /// <summary>
            /// Holds posted continuations; any thread may add to it, but only the thread that Run
            /// starts takes from it.
            /// </summary>
            private readonly BlockingCollection<Action> _posted = new BlockingCollection<Action>();

            /// <summary>
            /// Only Post is overridden, so Send keeps the base SynchronizationContext behaviour of
            /// running the callback on the calling thread.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state)
            {
                _posted.Add(() => callback(state));
            }

            /// <summary>
            /// Starts the work on this thread and runs what is posted until the work ends; false
            /// when it has not ended after ten seconds.
            /// </summary>
            public bool Run(Func<Task> work)
            {
                var thread = new Thread(() =>
                {
                    // The context is installed before the work starts, so awaits inside the work
                    // post their continuations back to this thread.
                    SetSynchronizationContext(this);
                    Task task = work();
                    // Each pass waits up to 100 ms for a posted action and runs it here. The loop
                    // ends as soon as the task completes, and anything still queued then is not
                    // run.
                    while (!task.IsCompleted)
                    {
                        if (_posted.TryTake(out Action posted, 100))
                        {
                            posted();
                        }
                    }
                }) { IsBackground = true };
                thread.Start();
                // The ten-second Join turns a deadlock into a false return instead of a hang.
                return thread.Join(10000);
            }
        }

        [Fact]
        public async Task TheCreditDebitReportSplitsIncomeByPaymentTypeAndSetsDebtsAgainstIt()
        {
            GiveAccount("BD_A");
            StockTheShop();
            // Income on the 13th: 20 in cash, 25 by card, and 10 on account for the second
            // customer.
            Sell(new DateTime(2024, 3, 13, 10, 0, 0), PaymentType.Cash, null, (_tea, 2));
            Sell(new DateTime(2024, 3, 13, 11, 0, 0), PaymentType.POS, null, (_sugar, 1));
            SalesOrder onAccount = Sell(new DateTime(2024, 3, 13, 12, 0, 0), PaymentType.Account, _mehmet, (_tea, 1));
            Client.Now = new DateTime(2024, 3, 14, 10, 0, 0);
            var payment = GetService<PaymentService>();
            payment.CreateNewItem();
            payment.SelectedCustomer = _mehmet;
            // On the 14th that customer pays 4 of the 10, leaving 6 open on that order.
            payment.Amount = 4;
            payment.CalculatePaymentCommand.Execute(null);
            payment.PayCommand.Execute(null);
            var marmara = new Firm { Name = "Marmara" };
            DataSource.Firms.Add(marmara);
            DataSource.SaveChanges();
            // The second firm's purchase is 25 tea at 4 = 100, split into plans of 30 due on the
            // 10th, 20 due on the 14th and 50 due on the 20th, which is after the report's range.
            Purchase(new DateTime(2024, 3, 1), marmara, new PurchasingOrderItem { Product = _tea, Amount = 25, Price = 4 },
                new PurchasingPaymentPlan { Amount = 30, Date = new DateTime(2024, 3, 10) },
                new PurchasingPaymentPlan { Amount = 20, Date = new DateTime(2024, 3, 14) },
                new PurchasingPaymentPlan { Amount = 50, Date = new DateTime(2024, 3, 20) });
            // The firm payments are made on the 12th, inside the week; the 30 covers the plan due
            // on the 10th.
            Client.Now = new DateTime(2024, 3, 12, 10, 0, 0);
            var firmPayment = GetService<PurchasingPaymentService>();
            firmPayment.CreateNewItem();
            firmPayment.Firm = marmara;
            firmPayment.Amount = 30;
            firmPayment.CalculatePaymentCommand.Execute(null);
            firmPayment.PayCommand.Execute(null);
            // Anadolu is paid its 230 in full, so both its orders become Paid.
            firmPayment = GetService<PurchasingPaymentService>();
            firmPayment.CreateNewItem();
            firmPayment.Firm = DataSource.Firms.GetItems().Single(f => f.Name == "Anadolu");
            // 230 matches StockTheShop's two purchases, 80 + 150.
            firmPayment.Amount = 230;
            firmPayment.CalculatePaymentCommand.Execute(null);
            firmPayment.PayCommand.Execute(null);
            // When a paid date is given, Debit leaves the clock at it, so the reset below is
            // needed before the report reads the week from the clock.
            Debit("Kira", 12, new DateTime(2024, 3, 11));
            Debit("Elektrik", 7, new DateTime(2024, 3, 10), new DateTime(2024, 3, 12));
            // Due before the week, paid inside it.
            Debit("Su", 5, new DateTime(2024, 3, 1), new DateTime(2024, 3, 11));
            Client.Now = Now;

            var report = LastWeekByDay(GetService<CreditDebitReportService>());
            await report.Refresh();

            // Cash and card income are the sale totals, 20 and 25; the 10 account sale splits into
            // 4 paid and 6 open.
            Assert.Equal(20, report.CacheIncomeResult.AggregationResult);
            Assert.Equal(25, report.CreditCardIncomeResult.AggregationResult);
            Assert.Equal(4, report.OnTrustPaidResult.AggregationResult);
            Assert.Equal(6, report.OnTrustNotPaidResult.AggregationResult);
            Assert.Equal(6, report.CreditDetails.Single(d => !d.Paid).Amount);
            Assert.Equal(onAccount.Id, report.CreditDetails.Single(d => !d.Paid).Order.Id);
            // Paid expenses are the 30 + 230 paid to the firms plus the 7 and 5 confirmed in the
            // week, 272; the 5 counts although it was due before the week. Open expenses are the
            // plan of 20 due on the 14th plus the rent of 12, 32.
            Assert.Equal(272, report.ExpensePaidResult.AggregationResult);
            Assert.Equal(32, report.ExpenseNotPaidResult.AggregationResult);
            // The debts: 70 of Marmara's plans and the rent.
            Assert.Equal((49m, 82m, -223m), (report.TotalCredit, report.TotalDebit, report.Balance));
        }

        /// <summary>
        /// An expense entered on the finance screen, confirmed paid on the paid date if given.
        /// </summary>
        private void Debit(string description, decimal amount, DateTime date, DateTime? paid = null)
        {
            // The expense is saved before it is confirmed; confirming runs with the clock at the
            // paid date.
            var form = GetService<BasicDebitAccountService>();
            form.CreateNewItem();
            form.Description = description;
            form.Date = date;
            form.Amount = amount;
            form.SaveCommand.Execute(null);
            if (paid.HasValue)
            {
                // The clock takes the nullable paid date directly and is not put back; callers
                // reset it.
                Client.Now = paid;
                form.ConfirmCommand.Execute(null);
            }
        }

        [Fact]
        public async Task TheCheckReportSumsChecksByPaymentBucketAndByMenuItem()
        {
            GiveAccount("BD_D");
            StockTheShop();
            // The cash check on the 13th is 2 tea, 20. The card check on the 14th is 10 + 25 with
            // its second tea line cancelled, 35. The cancelled check of 3 teas adds to no bucket.
            PayCheck(new DateTime(2024, 3, 13, 20, 0, 0), 1, (_tea, 2));
            PayCheck(new DateTime(2024, 3, 14, 20, 0, 0), 2, (_tea, 1), (_sugar, 1), (_tea, -1));
            PayCheck(new DateTime(2024, 3, 14, 21, 0, 0), -1, (_tea, 3));

            var report = LastWeekByDay(GetService<CheckOrderReportService>());
            await report.Refresh();

            // Payment buckets come in a fixed order, and the on-account and other buckets show
            // zero.
            Assert.Equal(new[] { ("Nakit", 20m), ("Kredi Kartı", 35m), ("Veresiye", 0m), ("Diğer", 0m) }, report.ResultsByPayment.Select(r => (r.Name, r.Result)));
            // Tea counts 2 + 1 = 3 at 10, 30; cancelled lines and cancelled checks add nothing.
            Assert.Equal(new[] { ("Çay", 30m), ("Şeker", 25m) }, report.ResultsBySales.Select(r => (r.Name, r.Result)).OrderBy(r => r.Name));
        }

        /// <summary>
        /// A restaurant check: the lines are sent to the kitchen (a negative quantity is cancelled
        /// after sending), then paid in full in cash (1) or by card, or cancelled (-1).
        /// </summary>
        private void PayCheck(DateTime date, int paymentType, params (Product MenuItem, decimal Quantity)[] lines)
        {
            Client.Now = date;
            var check = GetService<CheckOrderService>();
            check.CreateNewItem();
            foreach (var line in lines)
            {
                // Each line gets its own item service and is saved with its absolute quantity, so
                // a negative line is first sent like any other.
                var item = check.GetItemService(line.MenuItem);
                item.Quantity = Math.Abs(line.Quantity);
                item.SaveCommand.Execute(null);
            }
            check.SendCommand.Execute(null);
            // Index i pairs a line with OrderItems[i], so this relies on the check holding one
            // item per line in line order.
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Quantity < 0)
                {
                    ((CheckOrderItemService)check.OrderItems[i]).Cancel();
                }
            }
            if (paymentType < 0)
            {
                check.CancelOrderCommand.Execute(null);
            }
            else
            {
                check.SelectedPaymentType = paymentType;
                // RemainingTotal is read after the cancellations and paid in one payment, so a
                // cancelled line is not charged, as the card total of 35 shows.
                check.PaymentAmount = check.RemainingTotal;
                check.AddPayment();
            }
            Client.Now = Now;
        }

        [Fact]
        public async Task TheExpirationReportListsStockExpiringByTheEndDateWithDaysLeft()
        {
            GiveAccount("BD_A");
            StockTheShop();
            // The milk gets a category of its own.
            var milk = NewProduct("Süt", 30, "Süt Ürünleri");
            var firm = DataSource.Firms.GetItems().Single();
            // Three lots with expiration dates: 3 milk at 20 (60) expiring on the 14th, 5 tea at 6
            // (30) expiring on the 20th, and 5 sugar at 16 expiring months later. StockTheShop's
            // stock has no expiration date.
            Purchase(new DateTime(2024, 3, 1), firm, new PurchasingOrderItem { Product = milk, Amount = 3, Price = 20, ExpirationDate = new DateTime(2024, 3, 14) });
            Purchase(new DateTime(2024, 3, 1), firm, new PurchasingOrderItem { Product = _tea, Amount = 5, Price = 6, ExpirationDate = new DateTime(2024, 3, 20) });
            Purchase(new DateTime(2024, 3, 1), firm, new PurchasingOrderItem { Product = _sugar, Amount = 5, Price = 16, ExpirationDate = new DateTime(2024, 6, 1) });

            var report = GetService<ExpirationDateReportService>();
            // NextWeek starts on the clock's day, the 15th, and ends on the 22nd.
            report.DateTimeFilter = ReportDateTimeFilter.NextWeek;
            report.TimePeriod = ReportTimePeriod.Day;
            await report.Refresh();

            Assert.Equal((new DateTime(2024, 3, 15), new DateTime(2024, 3, 22)), (report.StartDate.Value, report.EndDate.Value));
            // The list holds only these two lots: sugar expires after the range, and the milk's -1
            // means it had expired before the range began. Ordering by days left fixes the order.
            Assert.Equal(new[] { ("Süt", -1), ("Çay", 4) }, report.ExpirationDetailItems.Select(d => (d.ProductName, d.ExpirationRemainingDay)).OrderBy(d => d.Item2));
            // Running totals: the milk (already expired) counts from the first day, the tea from the 20th.
            Assert.Equal(new decimal[] { 60, 60, 60, 60, 60, 90, 90 }, report.PriceResult.Result);
        }

        [Fact]
        public async Task PresetsAndACustomRangeSetTheDatesAndTheHomePageOpensAReportsDetails()
        {
            GiveAccount("BD_A");
            StockTheShop();
            // The only sale, 2 tea on the 15th at 9, comes to 20.
            Sell(new DateTime(2024, 3, 15, 9, 0, 0), PaymentType.Cash, null, (_tea, 2));

            // The date range control's name for the last seven days is the reports' LastWeek.
            var report = GetService<GeneralSalesReportService>();
            // Compare is on so the comparison dates are computed as well.
            report.Compare = true;
            report.DateTimeFilter = ReportDateTimeFilter.Last7Days;
            await report.Refresh();
            Assert.Equal(new DateTime?[] { new DateTime(2024, 3, 9), new DateTime(2024, 3, 16), new DateTime(2024, 3, 2), new DateTime(2024, 3, 9) },
                new[] { report.StartDate, report.EndDate, report.ComparePeriodStartDate, report.ComparePeriodEndDate });

            // NextMonth runs 30 days from the 15th, and its comparison period is the 30 days
            // ending on the 15th.
            report.DateTimeFilter = ReportDateTimeFilter.NextMonth;
            await report.Refresh();
            Assert.Equal(new DateTime?[] { new DateTime(2024, 3, 15), new DateTime(2024, 4, 14), new DateTime(2024, 2, 14), new DateTime(2024, 3, 15) },
                new[] { report.StartDate, report.EndDate, report.ComparePeriodStartDate, report.ComparePeriodEndDate });

            // SelectedDates keeps the dates set afterwards unchanged; the range covers only the
            // 15th, which holds the sale of 20.
            report.DateTimeFilter = ReportDateTimeFilter.SelectedDates;
            report.StartDate = new DateTime(2024, 3, 15);
            report.EndDate = new DateTime(2024, 3, 16);
            await report.Refresh();
            Assert.Equal(new DateTime?[] { new DateTime(2024, 3, 15), new DateTime(2024, 3, 16) }, new[] { report.StartDate, report.EndDate });
            Assert.Equal(20, report.ResultSets.GetResultSetByReportParameter(ReportParameter.Giro).AggregationResult);

            // The home page holds a sales report of its own; it also comes to 20, so its range
            // covers the sale.
            var home = GetService<ReportService>();
            await home.Refresh();
            Assert.Equal(20, home.SalesReport.ResultSets.GetResultSetByReportParameter(ReportParameter.Giro).AggregationResult);
            // The command opens the detail page without being awaited here. The test waits up to
            // ten seconds for exactly one page, which must be a non-summary sales report showing
            // the same 20.
            home.SalesReport.OpenReportDetailsCommand.Execute(null);
            Assert.True(SpinWait.SpinUntil(() => Client.OpenedPages.Count == 1, 10000));
            var details = Assert.IsType<GeneralSalesReportService>(Client.OpenedPages.Single());
            Assert.False(details.Summary);
            Assert.Equal(20, details.ResultSets.GetResultSetByReportParameter(ReportParameter.Giro).AggregationResult);
        }
    }
}
