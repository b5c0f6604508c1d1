/*
 * Builds a restaurant's definitions through the same window services a user would drive, then
 * checks that the check manager and the point of sale price from them. Each Add or window command
 * pushes a window onto Client.OpenedWindows, so the test takes the newest one, fills its
 * properties and runs its SaveCommand before going on. The definitions part runs under the BD_D
 * account and the product part under BD_K.
 */
using ERP.Model.Catalog;
using ERP.Service.Catalog;
using ERP.Service.Sales;
using ERP.Tests.Service;
using System.Linq;
using Xunit;

namespace ERP.Tests.Catalog
{
    public class CatalogTests : ServiceTestBase
    {
        /// <summary>
        /// The newest entry of Client.OpenedWindows is the window the last command opened; the cast
        /// throws InvalidCastException when a window of another type is last, so a wrong window
        /// fails the test at once.
        /// </summary>
        private T LastWindow<T>()
        {
            return (T)Client.OpenedWindows.Last();
        }

        [Fact]
        public void DefinitionsMadeInTheWindowsServeTheChecksAndTheSales()
        {
            GiveAccount("BD_D");
            var definitions = GetService<DomainConfigurationService>();
            definitions.CategoryCollection.AddItemCommand.Execute(null);
            var category = LastWindow<CategoryService>();
            category.Code = "01";
            category.Name = "Yemek";
            category.SaveCommand.Execute(null);

            definitions.SectionCollection.AddItemCommand.Execute(null);
            var hall = LastWindow<DomainSectionService>();
            hall.TableCount = 3;
            hall.SaveCommand.Execute(null);
            // A hall saved with a table count but no name stores nothing, so Sections stays empty
            // until the name is set and it is saved again.
            Assert.Empty(DataSource.Sections.GetItems());
            hall.Name = "Bahçe";
            hall.SaveCommand.Execute(null);

            definitions.MenuItemCollection.AddItemCommand.Execute(null);
            var menuItem = LastWindow<MenuItemService>();
            menuItem.Name = "Pizza";
            menuItem.SalesPrice = 40;
            // Single holds because the category saved above is the only one offered.
            menuItem.Category = menuItem.Categories.Single();
            // The unit window is saved with the values it opens with.
            menuItem.QuantityTypeCommand.Execute(null);
            LastWindow<QuantityTypeService>().SaveCommand.Execute(null);
            menuItem.AddOptionTitleCommand.Execute(null);
            var title = LastWindow<OptionTitleService>();
            title.Name = "Boy";
            // Being mandatory keeps the order line unsaveable until one of its options is chosen,
            // as asserted below.
            title.IsMandatory = true;
            title.Options.Add(new OptionItem { Name = "Büyük", Price = 15 });
            title.SaveCommand.Execute(null);
            menuItem.SaveCommand.Execute(null);

            var manager = GetService<CheckManagerService>();
            var tables = manager.AccountsBySection[manager.Sections.Single()];
            // TableCount 3 gives three tables named after the hall and numbered 1 to 3.
            Assert.Equal(new[] { "Bahçe 1", "Bahçe 2", "Bahçe 3" }, tables.Select(a => a.Description));
            manager.ManageOrderCommand.Execute(tables[0]);
            manager.SelectCategoryCommand.Execute(manager.Categories.Single());
            manager.SelectMenuItemCommand.Execute(manager.MenuItems.Single());
            var line = LastWindow<CheckOrderItemService>();
            Assert.False(line.CanBeSave);
            var size = line.OptionInstances.Single();
            Assert.Equal("Boy", size.Title.Name);
            size.SelectOptionCommand.Execute(size.Options.Single());
            // The base price 40 plus the 15 of Büyük gives 55.
            Assert.Equal(55, line.Price);

            // The sales product's catalog page: a product with a unit and 18 % tax, sold at the POS.
            GiveAccount("BD_K");
            GetService<CatalogService>().ProductCollection.AddItemCommand.Execute(null);
            var product = LastWindow<ProductService>();
            product.Name = "Çay";
            product.SalesPrice = 10;
            product.TaxRate = 18;
            product.QuantityTypeCommand.Execute(null);
            LastWindow<QuantityTypeService>().SaveCommand.Execute(null);
            product.SaveCommand.Execute(null);

            GetService<SalesService>().OrderCollection.AddItemCommand.Execute(null);
            var pos = LastWindow<SalesOrderService>();
            // Setting the product on the empty line alone is enough for the totals below to count
            // it.
            pos.EmptyOrderItem.Product = DataSource.Products.GetItems().Single(p => p.Name == "Çay");
            Assert.Equal(10, pos.TotalPrice);
            // The asserted tax treats the 10 as tax-inclusive: 10 − 10 / 1.18 = 1.525…, which
            // rounds to 1.53.
            Assert.Equal(1.53m, pos.TotalTax);
        }
    }
}
