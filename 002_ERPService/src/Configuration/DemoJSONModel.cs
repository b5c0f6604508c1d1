/*
 * JSON-serialisable demo data: catalog lists, orders, firms and an end date. Items is a derived,
 * non-serialised timeline that interleaves purchasing and sales orders by date, with each entry
 * pointing back into its source list by index.
 */
using System;
using System.Collections.Generic;
using ERP.Model.Catalog;
using ERP.Model.Sales;
using ERP.Model.Purchasing;
using Newtonsoft.Json;

namespace ERP.Service.Configuration
{
    public class DemoPackage
    {
        #region Properties

        public List<Product> Products { get; set; }
        public List<Category> Categories { get; set; }
        public List<SalesOrder> SalesOrders { get; set; }
        public List<PurchasingOrder> PurchasingOrders { get; set; }
        public List<QuantityType> QuantityTypes { get; set; }
        public List<DemoCatalogDataset> CatalogDataset { get; set; }
        [JsonIgnore]
        public List<DateOrderedItem> Items {
            // Built once on first read and cached, so later changes to the order lists are not
            // reflected. Purchasing orders are added before sales orders, and List.Sort does not
            // keep that order for equal dates.
            get
            {
                if (_items == null)
                {
                    _items = new List<DateOrderedItem>();

                    if (PurchasingOrders != null)
                        for (int i = 0; i < PurchasingOrders.Count; i++)
                        {
                            _items.Add(new DateOrderedItem() { Date = PurchasingOrders[i].Date, Type = DateOrderedItemType.PurchasingOrder, Index = i });
                        }
                    if (SalesOrders != null)
                        for (int i = 0; i < SalesOrders.Count; i++)
                        {
                            _items.Add(new DateOrderedItem() { Date = SalesOrders[i].Date, Type = DateOrderedItemType.SalesOrder, Index = i });
                        }
                    // The tick difference is clamped because the comparison must return an int.
                    // One day is 864,000,000,000 ticks, which exceeds int.MaxValue and becomes
                    // int.MaxValue, while the sign still gives the right order.
                    _items.Sort((x, y) =>
                    {
                        long diff = x.Date.Ticks - y.Date.Ticks;
                        if (diff > int.MaxValue)
                            return int.MaxValue;
                        if (diff < int.MinValue)
                            return int.MinValue;
                        return (int)diff;
                    });
                }
                return _items;
            }
        }
        [JsonIgnore]
        List<DateOrderedItem> _items;
        public List<Firm> Firms { get; set; }
        public DateTime EndDate { get; set; }
        /// <summary>
        /// Adds the counts of six lists. CatalogDataset is not included.
        /// </summary>
        public int TotalItemsCount => Products.Count + SalesOrders.Count + PurchasingOrders.Count + Firms.Count + QuantityTypes.Count + Categories.Count;
        #endregion
    }

    public class DateOrderedItem
    {
        #region Properties

        public DateTime Date { get; set; }
        public DateOrderedItemType Type { get; set; }
        public int Index { get; set; }
        #endregion
    }

    public enum DateOrderedItemType
    {
        PurchasingOrder,
        SalesOrder
    }

    public class DemoCatalogDataset
    {
        #region Properties

        public string Name { get; set; }
        public List<Category> Categories { get; set; }
        public List<DemoProductRef> Products { get; set; }
        #endregion
    }
    public class DemoProductRef
    {
        #region Properties

        public int Id { get; set; }
        public string Name { get; set; }
        public string Barcode { get; set; }
        public string Images { get; set; }
        public int CategoryId { get; set; }
        #endregion
    }
}
