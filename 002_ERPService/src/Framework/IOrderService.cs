/*
 * Gives an order line service access to its order: the order status, the catalog and stock
 * services, adding and removing lines, recomputing totals, checking a product change and finding a
 * campaign discount for a line.
 */
using ERP.Model.Catalog;
using ERP.Model.Framework;
using ERP.Model.Sales.Campaign;
using ERP.Service.Catalog;
using ERP.Service.Stock;

namespace ERP.Service.Framework
{
    /// <summary>
    /// The order that an order line service belongs to.
    /// </summary>
    public interface IOrderService<T> where T : IOrderItem
    {
        OrderStatus Status { get; }

        CatalogService Catalog { get; }

        StockService Stock { get; }

        void AddOrderItem(OrderItemService<T> item);

        void RemoveItem(OrderItemService<T> orderItemService);

        void CalculateTotalPrice();

        bool ValidateProductChange(Product product);

        DiscountItem GetAvailableDiscount(OrderItemService<T> orderItemService);
    }
}
