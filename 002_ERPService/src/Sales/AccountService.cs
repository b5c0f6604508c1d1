/*
 * Holds one table's account and its open order for binding, raising change notices for every
 * property that depends on them. Setting CurrentOrder also points the order back at this service,
 * and IsNotNull is true only for an active order whose total is above zero.
 */
namespace ERP.Service.Sales
{
    using ERP.Model.Catalog;
    using ERP.Model.Framework;
    using ERP.Model.Sales;
    using ERP.Service.Framework;
    using PRISAREN.Client.Cache;

    public class AccountService : ServiceBase
    {
        #region Properties

        private Account _account;

        public Account Account
        {
            get { return _account; }
            set { _account = value; OnPropertyChanged("Account"); OnPropertyChanged("Description"); OnPropertyChanged("TableNo"); }
        }

        /// <summary>
        /// Reads Account without a null check, so Account must be set before TableNo is read;
        /// Description returns null instead.
        /// </summary>
        public int TableNo { get { return Account.TableNo; } }

        public string Description { get { return Account?.Description; } }

        private CheckOrderService _currentOrder;

        public CheckOrderService CurrentOrder { get { return _currentOrder; } set { _currentOrder = value; if (_currentOrder != null) { _currentOrder.AccountService = this; } OnPropertyChanged("CurrentOrder"); OnPropertyChanged("IsNotNull"); } }

        public bool IsNotNull
        {
            get
            {
                return CurrentOrder != null && CurrentOrder.TotalPrice > 0 && CurrentOrder.Status == OrderStatus.Active;
            }
        }
        #endregion
    }
}
