using PRISAREN.Client.Framework.Attributes;
using System;
using System.Collections.Generic;

namespace ERP.Model.Sales.Campaign
{
    /// <summary>
    /// A sales campaign: offered while active and inside its dates, at the times its conditions
    /// allow, with order-level and line-level discounts.
    /// </summary>
    public class SalesCampaign
    {
        [PKProperty]
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public bool CustomerRequired { get; set; }
        public decimal OrderTotalPriceLimit { get; set; }
        public decimal DiscountRate { get; set; }
        public decimal DiscountAmount { get; set; }
        public List<DateTimeCondition> DateTimeConditions { get; set; }

        /// <summary>
        /// Line discounts, by product or category.
        /// </summary>
        public List<DiscountItem> DiscountConditions { get; set; }
    }
}
