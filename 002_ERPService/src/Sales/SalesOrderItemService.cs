/*
 * Wraps one sales order line for editing. Setting a product the order service accepts resets the
 * quantity to the default and the price to the product's sales price. The price and quantity hooks
 * each fetch the discount again from the order service and recompute net, discount, tax and total
 * for the line, then ask the order to recompute its own total. The shelf cell is kept on the line
 * as a code and resolved lazily, and lowering the quantity to zero removes the line.
 */
using System.ComponentModel;
using ERP.Model.Catalog;
using ERP.Model.Framework;
using ERP.Model.Sales;
using ERP.Model.Sales.Campaign;
using ERP.Model.Stock;
using ERP.Service.Framework;

namespace ERP.Service.Sales
{
    public class SalesOrderItemService : OrderItemService<SalesOrderItem>
    {
        public SalesOrderItemService(SalesOrderService orderService) : base(orderService)
        {
        }

        public SalesOrderItemService(SalesReturnOrderService orderService) : base(orderService)
        {
        }

        public Product Product
        {
            get { return OrderItem.Product; }
            // A product the order rejects leaves the line unchanged and raises no notice. Clearing
            // the product also clears the base product.
            set
            {
                if (!OrderService.ValidateProductChange(value))
                    return;
                OrderItem.Product = value;
                if (OrderItem.Product != null)
                {
                    base.Product = OrderItem.Product;
                    Amount = GetDefaultAmount();
                    Price = OrderItem.Product.SalesPrice;
                }
                else
                    base.Product = null;
                OnPropertyChanged("Product");
            }
        }

        public DiscountItem Discount
        {
            get { return OrderItem.DiscountItem; }
            set
            {
                OrderItem.DiscountItem = value;
                OnPropertyChanged("Discount");
            }
        }

        protected override void OnPriceChanging()
        {
            CalculateDiscount();
            CalculateTotals();
        }

        /// <summary>
        /// Does nothing without a catalog price. A DiscountAmount above zero counts units priced at
        /// Price; otherwise the discount's TotalDiscount is taken as money. When prices exclude
        /// tax, tax is added on top: 2 × 50 = 100 with a discount of 10 at rate 18 gives tax 16.2
        /// and total 106.2. When prices include tax, NetPrice strips it: 2 × 59 at rate 18 gives
        /// NetPrice 118 / 1.18 = 100.
        /// </summary>
        private void CalculateTotals()
        {
            if (CatalogPrice != null)
            {
                if (CatalogPrice.WithoutTax)
                {
                    NetPrice = decimal.Round(Amount * Price, Decimalplaces);
                    if (Discount != null)
                    {
                        if (Discount.DiscountAmount > 0)
                        {
                            DiscountAmount = Discount.DiscountAmount;
                            TotalDiscount = decimal.Round(DiscountAmount * Price, Decimalplaces);
                        }
                        else
                        {
                            DiscountAmount = 0;
                            TotalDiscount = decimal.Round(Discount.TotalDiscount, Decimalplaces);
                        }
                    }
                    else
                    {
                        DiscountAmount = 0;
                        TotalDiscount = 0;
                    }

                    TaxAmount = decimal.Round((NetPrice - TotalDiscount) * TaxRate / 100, Decimalplaces);
                    TotalPrice = NetPrice - TotalDiscount + TaxAmount;
                }
                else
                {
                    NetPrice = decimal.Round(Amount * Price / (((decimal)TaxRate) / 100 + 1), Decimalplaces);

                    if (Discount != null)
                    {
                        if (Discount.DiscountAmount > 0)
                        {
                            DiscountAmount = Discount.DiscountAmount;
                            TotalDiscount = decimal.Round(DiscountAmount * Price, Decimalplaces);
                        }
                        else
                        {
                            DiscountAmount = 0;
                            TotalDiscount = decimal.Round(Discount.TotalDiscount, Decimalplaces);
                        }
                    }
                    else
                    {
                        DiscountAmount = 0;
                        TotalDiscount = 0;
                    }
                    // Here the total is the gross line amount less the discount, and the tax is
                    // the share already contained in it: a total of 118 at rate 18 gives tax 118 ×
                    // 18 / 118 = 18.
                    TotalPrice = decimal.Round(Amount * Price, Decimalplaces) - TotalDiscount;
                    TaxAmount = decimal.Round(TotalPrice * TaxRate / (100 + TaxRate), Decimalplaces);
                }
                OrderService.CalculateTotalPrice();
            }
        }

        private ShelfCell _shelfCell;

        /// <summary>
        /// Resolved from the stored code on first read and then cached. Setting null stores a null
        /// code.
        /// </summary>
        public ShelfCell ShelfCell
        {
            get
            {
                if (_shelfCell == null && !string.IsNullOrEmpty(OrderItem.ShelfCell))
                {
                    _shelfCell = DataSource.ShelfCells.GetByCode(OrderItem.ShelfCell);
                }
                return _shelfCell;
            }
            set
            {
                _shelfCell = value;
                OrderItem.ShelfCell = _shelfCell?.Code;
                OnPropertyChanged("ShelfCell");
            }
        }

        /// <summary>
        /// A line reduced to zero is removed from the order.
        /// </summary>
        protected override void MinusQuantity()
        {
            base.MinusQuantity();
            if (Amount == 0)
                Remove();
        }

        /// <summary>
        /// Overridden empty, so no base reaction to total-price changes runs for this line.
        /// </summary>
        protected override void OnTotalPriceChanged()
        {
        }

        protected override void OnAmountChanging()
        {
            CalculateDiscount();
            CalculateTotals();
        }

        /// <summary>
        /// Assigns whatever discount the order currently offers this line, possibly null.
        /// CalculateTotals reads it right after.
        /// </summary>
        private void CalculateDiscount()
        {
            Discount = OrderService.GetAvailableDiscount(this);
        }

        /// <summary>
        /// Starting quantity for a newly chosen product; ReturnOrderItemService overrides it with
        /// zero.
        /// </summary>
        protected virtual decimal GetDefaultAmount()
        {
            return QuantityType.DefaultValue;
        }

        /// <summary>
        /// Keeps the base product in step when a different order line is loaded, without going
        /// through the Product setter's validation and resets.
        /// </summary>
        protected override void OnOrderItemChanged()
        {
            base.Product = OrderItem?.Product;
        }
    }
}
