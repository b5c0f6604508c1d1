using ERP.Model.Framework;
using System.Collections.Generic;

namespace ERP.Service.Framework
{
    /// <summary>
    /// An order as OrderServiceBase reads and writes it: status, lines and totals.
    /// </summary>
    public interface IOrder<K>
    {
        OrderStatus Status { get; set; }
        List<K> OrderItems { get; set; }
        decimal Price { get; set; }
        decimal TotalDiscount { get; set; }
        decimal TotalPrice { get; set; }
        decimal TotalTaxAmount { get; set; }
    }
}
