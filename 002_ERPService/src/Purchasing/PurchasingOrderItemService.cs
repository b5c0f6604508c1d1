/*
 * Wraps one PurchasingOrderItem for editing, under either a purchasing order service or a canceled
 * order service. Choosing a product through the hiding Product property first asks the order
 * service to validate it. A valid product then resets the line's amount and price. Loading an
 * existing line only syncs the base product, so the stored amount and price are kept.
 */
using ERP.Model.Catalog;
using ERP.Model.Purchasing;
using ERP.Service.Framework;
using System;

namespace ERP.Service.Purchasing
{
    /// <summary>
    /// Line of a purchasing order or a purchasing return. A new product starts at its default
    /// quantity and its purchasing price.
    /// </summary>
    public class PurchasingOrderItemService : OrderItemService<PurchasingOrderItem>
    {
        public PurchasingOrderItemService(PurchasingOrderService orderService) : base(orderService)
        {
        }

        public PurchasingOrderItemService(CanceledOrderService orderService) : base(orderService)
        {
        }

        public new Product Product
        {
            get { return OrderItem.Product; }
            set
            {
                // When the order service rejects the product, nothing is changed and no change is
                // announced.
                if (!OrderService.ValidateProductChange(value))
                    return;
                OrderItem.Product = value;
                base.Product = value;
                // A null product clears the line's product but leaves its amount and price as they
                // were.
                if (value != null)
                {
                    Amount = QuantityType.DefaultValue;
                    // A product with no Price record gets a price of 0.
                    Price = value.Price != null ? value.Price.PurchasingPrice : 0;
                }
                OnPropertyChanged("Product");
            }
        }

        public DateTime? ExpirationDate
        {
            get { return OrderItem.ExpirationDate; }
            set
            {
                OrderItem.ExpirationDate = value;
                OnPropertyChanged("ExpirationDate");
            }
        }

        public string ShelfCell
        {
            get { return OrderItem.ShelfCell; }
            set
            {
                OrderItem.ShelfCell = value;
                OnPropertyChanged("ShelfCell");
            }
        }

        protected override void OnOrderItemChanged()
        {
            // Sets only base.Product and skips the setter above, so an item loaded from an order
            // keeps its own Amount and Price.
            base.Product = OrderItem?.Product;
        }
    }
}
