/*
 * Saves a sales order with its customer and products, reopens the database by name and checks that
 * the order reads back whole. It then drives the customer list screen through its add, get, edit
 * and delete commands, taking each form from the test host's opened windows. Finally it checks
 * that ActionAllowed answers by the account's product code and modules. Each test runs on the new
 * database and host that ServiceTestBase gives it, and the tests that use screen services grant an
 * account first.
 */
using ERP.Model.Catalog;
using ERP.Model.Framework;
using ERP.Model.Sales;
using ERP.Service.Framework;
using ERP.Service.Sales;
using PRISAREN.Client.Cache;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ERP.Tests.Service
{
    public class FrameworkTests : ServiceTestBase
    {
        [Fact]
        public void ASalesOrderWithItsCustomerAndProductsIsSavedAndReadBackWhole()
        {
            // The order refers to a customer and products added to the same data source, so the
            // read-back checks that those references come back as the related records.
            var customer = new Customer { Name = "Ayşe", Surname = "Kaya", Phone = "5551112233" };
            var tea = new Product { Name = "Çay", Barcode = "111", SalesPrice = 10 };
            var sugar = new Product { Name = "Şeker", Barcode = "222", SalesPrice = 25 };
            DataSource.Customers.Add(customer);
            DataSource.Products.Add(tea);
            DataSource.Products.Add(sugar);
            var order = new SalesOrder
            {
                Status = OrderStatus.Completed,
                PaymentType = PaymentType.Cash,
                Customer = customer,
                TotalPrice = 45,
                OrderItems = new List<SalesOrderItem>
                {
                    new SalesOrderItem { Id = 1, Product = tea, Amount = 2, TotalPrice = 20 },
                    new SalesOrderItem { Id = 2, Product = sugar, Amount = 1, TotalPrice = 25 }
                }
            };
            DataSource.SalesOrders.Add(order);
            // Changes are saved before Close, and the database name is read while the source is
            // still open, because the reopened source is built from that name alone.
            DataSource.SaveChanges();
            string name = DataSource.Configuration.Name;
            DataSource.Close();

            var reopened = new ERPDataSource(name);
            reopened.Connect();
            // Single fails if the order was stored twice or not at all.
            SalesOrder stored = reopened.SalesOrders.GetItems().Single();

            Assert.Equal(OrderStatus.Completed, stored.Status);
            Assert.Equal(45, stored.TotalPrice);
            Assert.Equal("Ayşe Kaya", stored.Customer.FullName);
            // Items come back in the order they were added: tea, then sugar, with amounts 2 and 1.
            Assert.Equal(new[] { "Çay", "Şeker" }, stored.OrderItems.Select(i => i.Product.Name));
            Assert.Equal(new decimal[] { 2, 1 }, stored.OrderItems.Select(i => i.Amount));
            reopened.Close();
        }

        [Fact]
        public void AListScreenListsFiltersAddsEditsAndDeletesThroughItsCommands()
        {
            GiveAccount("BD_K");
            var list = GetService<CustomerCollectionService>();
            list.Dataset = DataSource.Customers;
            var filters = new CustomerFilters();
            list.FilterContext = filters;

            foreach (var name in new[] { "Ali", "Veli" })
            {
                // Each add opens a new customer form as the last entry of OpenedWindows, and
                // saving it closes that dialog by the form's Id.
                list.AddItemCommand.Execute(null);
                var form = (CustomerService)Client.OpenedWindows.Last();
                form.Name = name;
                form.Surname = "Demir";
                form.Phone = name == "Ali" ? "1" : "2";
                form.SaveCommand.Execute(null);
                Assert.Contains(form.Id, Client.ClosedDialogs);
            }
            // The list only shows the new records after GetItemsCommand runs again.
            list.GetItemsCommand.Execute(null);
            Assert.Equal(2, list.Count);

            // The name filter "Ve" matches Veli and not Ali.
            filters.Name.Value = "Ve";
            list.GetItemsCommand.Execute(null);
            Assert.Equal("Veli", list.Items.Single().Name);

            list.SelectedItem = list.Items.Single();
            list.EditItemCommand.Execute(null);
            var edit = (CustomerService)Client.OpenedWindows.Last();
            edit.Surname = "Yılmaz";
            edit.SaveCommand.Execute(null);
            list.GetItemsCommand.Execute(null);
            Assert.Equal("Yılmaz", list.Items.Single().Surname);

            list.SelectedItem = list.Items.Single();
            // After Veli is deleted, the filter is cleared so that Ali shows again.
            list.DeleteItemCommand.Execute(null);
            filters.Name.Value = null;
            list.GetItemsCommand.Execute(null);
            Assert.Equal("Ali", list.Items.Single().Name);

            // Deleting all the listed records waits for the settings to allow it.
            list.DeleteItemsCommand.Execute(null);
            // With the default settings, delete-all leaves Ali in place, so the count stays 1.
            list.GetItemsCommand.Execute(null);
            Assert.Equal(1, list.Count);
            Client.ConfigurationService.DeleteItemsEnabled = true;
            list.DeleteItemsCommand.Execute(null);
            list.GetItemsCommand.Execute(null);
            Assert.Equal(0, list.Count);
        }

        [Fact]
        public void ActionAllowedGrantsOnlyThePackagesAndModulesOfTheAccount()
        {
            GiveAccount("BD_D");
            // The same manager is asked after each GiveAccount, so its answers follow the account
            // values as they are at that moment.
            var allowed = Client.AuthenticationManager;
            Assert.False(allowed.ActionAllowed(typeof(SalesOrderService), "CompleteOrderEnabled"));

            GiveAccount("BD_A");
            Assert.True(allowed.ActionAllowed(typeof(SalesOrderService), "CompleteOrderEnabled"));
            Assert.False(allowed.ActionAllowed(typeof(SalesOrderService), "CampaignEnabled"));
            Assert.False(allowed.ActionAllowed(typeof(OrderCollectionService), "CanBeDeletedItem"));

            // GiveAccount appends to the module list, so CampaignManagement joins whatever modules
            // earlier calls left there.
            GiveAccount("BD_A", "CampaignManagement");
            Assert.True(allowed.ActionAllowed(typeof(SalesOrderService), "CampaignEnabled"));
        }
    }
}
