/*
 * Describes the ERP database for the base data source: one data set per stored model, a shelf cell
 * collection and value lists for the screens' pickers. The enum lists are rebuilt on each read.
 * The shelf cells and weekday list are built once and kept for the life of this instance.
 */
using ERP.Model.Catalog;
using ERP.Model.Common.Forms;
using ERP.Model.Finance;
using ERP.Model.Framework;
using ERP.Model.Purchasing;
using ERP.Model.Sales;
using ERP.Model.Sales.Campaign;
using ERP.Model.Sales.Card;
using ERP.Model.Stock;
using ERP.Service.Sales.Campaign;
using ERP.Service.Stock;
using PRISAREN.Client.Cache;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ERP.Service.Framework
{
    /// <summary>
    /// The ERP database: one data set per stored model, filled in by the base class on Connect,
    /// plus the fixed value lists the screens offer.
    /// </summary>
    public class ERPDataSource : PRISAREN.Client.Framework.DataSource
    {
        /// <summary>
        /// Only hands the database name to the base class; no data set is filled here.
        /// </summary>
        public ERPDataSource(string databaseName) : base(databaseName)
        {
        }

        #region Data Sets

        /// <summary>
        /// These have no initialiser, so each stays null until the base class fills it on Connect.
        /// </summary>
        public DataSet<Product> Products { get; set; }
        public DataSet<Category> Categories { get; set; }
        public DataSet<StockItem> StockItems { get; set; }
        public DataSet<StockScheme> StockSchemes { get; set; }
        public DataSet<StockTransaction> Transactions { get; set; }
        public DataSet<StockTransfer> StockTransfers { get; set; }
        public DataSet<InventoryCheck> InventoryCheckList { get; set; }
        public DataSet<Customer> Customers { get; set; }
        public DataSet<SalesOrder> SalesOrders { get; set; }
        public DataSet<SalesCanceledOrder> SalesReturnOrders { get; set; }
        public DataSet<SalesPayment> SalesPayments { get; set; }
        public DataSet<CheckOrder> CheckOrders { get; set; }
        public DataSet<DomainSection> Sections { get; set; }
        public DataSet<SalesCard> SalesCards { get; set; }
        public DataSet<SalesCardTransaction> SalesCardTransactions { get; set; }
        public DataSet<SalesCardCharge> SalesCardCharges { get; set; }
        public DataSet<SalesCampaign> SalesCampaigns { get; set; }
        public DataSet<Firm> Firms { get; set; }
        public DataSet<PurchasingOrder> PurchasingOrders { get; set; }
        public DataSet<PurchasingCanceledOrder> PurchasingReturnOrders { get; set; }
        public DataSet<PurchasingPayment> PurchasingPayments { get; set; }
        public DataSet<BasicDebitAccount> BasicDebitAccounts { get; set; }
        /// <summary>
        /// The set that LogException writes to and that the exception collection is bound to.
        /// </summary>
        public DataSet<LogInfo> Logs { get; set; }

        #endregion

        private ShelfCellCollection _shelfCells;
        /// <summary>
        /// Built on first use, which must come after Connect, since it reads the shelf layouts.
        /// </summary>
        public ShelfCellCollection ShelfCells
        {
            get
            {
                if (_shelfCells == null)
                {
                    // Passed this instance, so it reads this source's data sets; it is built once
                    // and kept.
                    _shelfCells = new ShelfCellCollection(this);
                }
                return _shelfCells;
            }
        }

        #region Value Lists

        /// <summary>
        /// Each of these builds a new list on every read, so every binding gets its own copy.
        /// </summary>
        public List<OrderStatus> OrderStatuses => GetEnumValues<OrderStatus>();
        public List<PaymentType> PaymentTypes => GetEnumValues<PaymentType>();
        public List<TransactionType> TransactionTypes => GetEnumValues<TransactionType>();
        public List<InventoryCheckStatus> InventoryCheckStatuses => GetEnumValues<InventoryCheckStatus>();
        public List<InventoryCheckType> InventoryCheckTypes => GetEnumValues<InventoryCheckType>();
        public List<StockTransferStatus> StockTransferStatuses => GetEnumValues<StockTransferStatus>();
        public List<DatePeriod> DatePeriods => GetEnumValues<DatePeriod>();

        private List<DatePeriodDayModel> _datePeriodWeekDays;
        public List<DatePeriodDayModel> DatePeriodWeekDays
        {
            get
            {
                if (_datePeriodWeekDays == null)
                {
                    // Monday comes first here, although DayOfWeek numbers Sunday as 0. Each entry
                    // pairs the enum value with the name shown to the user.
                    _datePeriodWeekDays = new List<DatePeriodDayModel>
                    {
                        new DatePeriodDayModel { Value = DayOfWeek.Monday, Name = "Pazartesi" },
                        new DatePeriodDayModel { Value = DayOfWeek.Tuesday, Name = "Salı" },
                        new DatePeriodDayModel { Value = DayOfWeek.Wednesday, Name = "Çarşamba" },
                        new DatePeriodDayModel { Value = DayOfWeek.Thursday, Name = "Perşembe" },
                        new DatePeriodDayModel { Value = DayOfWeek.Friday, Name = "Cuma" },
                        new DatePeriodDayModel { Value = DayOfWeek.Saturday, Name = "Cumartesi" },
                        new DatePeriodDayModel { Value = DayOfWeek.Sunday, Name = "Pazar" }
                    };
                }
                return _datePeriodWeekDays;
            }
        }

        /// <summary>
        /// The values of an enum, each once (aliases share a value).
        /// </summary>
        public List<T> GetEnumValues<T>()
        {
            // Enum.GetValues lists one entry per name, so an alias repeats its value. Distinct
            // keeps the first entry, in GetValues order.
            return Enum.GetValues(typeof(T)).Cast<T>().Distinct().ToList();
        }

        #endregion
    }
}
