/*
 * Edits one purchasing order: its firm, its lines and a list of payment plans. The plans are
 * copied from the order on first read and written back before each save. Adding or removing a
 * plan, or a change of the total price, recomputes UnplannedAmount. It then offers the rest as the
 * next PlanAmount and re-raises CompleteOrderEnabled. Completing runs inside a data source
 * transaction that sets the date and number, updates stock and saves.
 */
using ERP.Model.Catalog;
using ERP.Model.Framework;
using ERP.Model.Purchasing;
using ERP.Service.Framework;
using PRISAREN.Client.Cache;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace ERP.Service.Purchasing
{
    /// <summary>
    /// Purchasing order: a firm, lines at purchasing prices and a plan of payments that covers the
    /// total. Completing it brings the goods into stock.
    /// </summary>
    public class PurchasingOrderService : OrderServiceBase<PurchasingOrder, PurchasingOrderItem>
    {
        #region Properties
        private DataList<Firm> _firms;
        public DataList<Firm> Firms
        {
            get { return _firms ?? (_firms = DataSource.Firms.GetItems()); }
        }

        public Firm Firm
        {
            get { return CurrentItem.Firm; }
            set
            {
                CurrentItem.Firm = value;
                // A cleared firm stores FirmId 0. CompleteOrderEnabled is raised because it needs
                // a firm.
                CurrentItem.FirmId = value != null ? value.Id : 0;
                OnPropertyChanged("Firm");
                OnPropertyChanged("CompleteOrderEnabled");
            }
        }

        private EntityListSearchModel _products;
        public EntityListSearchModel Products
        {
            get
            {
                // Picking a product in the search passes amount 0, so the line keeps the product's
                // default quantity.
                return _products ?? (_products = new EntityListSearchModel { SearchFunction = SearchProduct, SelectedItemChanged = p => OnAfterBarcodeMatch(p as Product, 0) });
            }
        }

        private ObservableCollection<PurchasingPaymentPlan> _paymentPlans;
        /// <summary>
        /// Built from the order on first read; written back to it on save.
        /// </summary>
        public ObservableCollection<PurchasingPaymentPlan> PaymentPlans
        {
            get
            {
                if (_paymentPlans == null)
                {
                    // An order with no plans starts with an empty collection. Later edits change
                    // this collection, not the order's list, until OnBeforeSave copies it back.
                    _paymentPlans = new ObservableCollection<PurchasingPaymentPlan>(CurrentItem.PaymentPlans ?? new List<PurchasingPaymentPlan>());
                }
                return _paymentPlans;
            }
        }

        private PurchasingPaymentPlan _selectedPaymentPlan;
        public PurchasingPaymentPlan SelectedPaymentPlan
        {
            get { return _selectedPaymentPlan; }
            set
            {
                _selectedPaymentPlan = value;
                OnPropertyChanged("SelectedPaymentPlan");
            }
        }

        /// <summary>
        /// The part of the total that no payment plan covers yet.
        /// </summary>
        public decimal UnplannedAmount
        {
            // For example, a total of 1000 with plans of 300 and 200 leaves 500. Plans of 1200
            // give -200.
            get { return TotalPrice - PaymentPlans.Sum(p => p.Amount); }
        }

        private decimal _planAmount;
        public decimal PlanAmount
        {
            get { return _planAmount; }
            set
            {
                _planAmount = value;
                OnPropertyChanged("PlanAmount");
            }
        }

        private DateTime _planDate;
        public DateTime PlanDate
        {
            get { return _planDate; }
            set
            {
                _planDate = value;
                OnPropertyChanged("PlanDate");
            }
        }

        /// <summary>
        /// An open order with a firm whose payment plans cover its total exactly.
        /// </summary>
        public override bool CompleteOrderEnabled
        {
            // The check is for exactly zero, so both under-planned and over-planned orders cannot
            // be completed.
            get { return base.CompleteOrderEnabled && Firm != null && UnplannedAmount == 0; }
        }
        #endregion

        #region Commands
        private ICommand _addPaymentPlanCommand;
        public ICommand AddPaymentPlanCommand
        {
            get
            {
                return _addPaymentPlanCommand ?? (_addPaymentPlanCommand = new RelayCommand(p => AddPaymentPlan()));
            }
        }

        private ICommand _removePaymentPlanCommand;
        public ICommand RemovePaymentPlanCommand
        {
            get
            {
                return _removePaymentPlanCommand ?? (_removePaymentPlanCommand = new RelayCommand(p =>
                {
                    // Only the selected plan is removed. The selection is cleared so it does not
                    // point at a plan that is no longer in the list.
                    if (IsEditable && SelectedPaymentPlan != null)
                    {
                        PaymentPlans.Remove(SelectedPaymentPlan);
                        SelectedPaymentPlan = null;
                        OnPaymentPlansChanged();
                    }
                }));
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Adds a plan of PlanAmount due on PlanDate; PlanAmount then offers what is left.
        /// </summary>
        public void AddPaymentPlan()
        {
            // A zero or negative amount adds nothing.
            if (IsEditable && PlanAmount > 0)
            {
                PaymentPlans.Add(new PurchasingPaymentPlan { Amount = PlanAmount, Date = PlanDate });
                OnPaymentPlansChanged();
            }
        }

        private void OnPaymentPlansChanged()
        {
            // With 500 unplanned, the next plan offers 500. When plans exceed the total, the offer
            // is 0 instead of a negative amount.
            PlanAmount = Math.Max(UnplannedAmount, 0);
            OnPropertyChanged("UnplannedAmount");
            OnPropertyChanged("CompleteOrderEnabled");
        }

        protected override void OnAfterCalculateTotalPrice()
        {
            // Runs only when the collection already exists, so a total recalculated before the
            // plans are read does not build them early from the order.
            if (_paymentPlans != null)
            {
                OnPaymentPlansChanged();
            }
        }

        protected override OrderItemService<PurchasingOrderItem> CreateNewOrderItem(PurchasingOrderItem orderItem = null)
        {
            return new PurchasingOrderItemService(this) { OrderItem = orderItem ?? new PurchasingOrderItem() };
        }

        protected override void OnAfterBarcodeMatch(Product product, decimal amount)
        {
            ((PurchasingOrderItemService)SelectedOrderItem).Product = product;
            if (amount > 0)
            {
                SelectedOrderItem.Amount = amount;
            }
        }

        public override void CompleteOrder()
        {
            if (!CompleteOrderEnabled)
                return;

            try
            {
                DataSource.BeginTransaction();
                CurrentItem.Date = Client.ServerNow;
                // A number is drawn from the sequence only once, so an order that already has a
                // number keeps it.
                if (CurrentItem.OrderNo == 0)
                {
                    CurrentItem.OrderNo = Dataset.GetSequence(OrderNoIdentity);
                }
                CurrentItem.Status = OrderStatus.Completed;
                // Stock is updated after the status is set to Completed and before the save, all
                // in the same transaction.
                Stock.UpdateStock(CurrentItem);
                Save();
                DataSource.CommitTransaction();
            }
            catch
            {
                DataSource.RollbackTransaction();
                // After a rollback the in-memory order is set back to open. A new order that got
                // an Id during Save has it reset to 0, so a later save treats it as new again.
                CurrentItem.Status = OrderStatus.OPEN;
                if (IsNew && CurrentItem.Id > 0)
                {
                    CurrentItem.Id = 0;
                }
                throw;
            }
            finally
            {
                // Runs on success and on failure, so command states follow the status either way.
                RefreshCommands();
            }
        }

        public override void CancelOrder()
        {
            // Cancelling saves the status and date only: no transaction and no stock change.
            if (CancelOrderEnabled)
            {
                CurrentItem.Status = OrderStatus.Canceled;
                CurrentItem.Date = Client.ServerNow;
                Save();
                RefreshCommands();
            }
        }

        protected override void OnBeforeSave()
        {
            base.OnBeforeSave();
            CurrentItem.PaymentPlans = PaymentPlans.ToList();
        }

        protected override void ClearProperties()
        {
            // Dropping the collection makes the next read rebuild it from the current order. The
            // plan date defaults to today's server date.
            _paymentPlans = null;
            SelectedPaymentPlan = null;
            PlanDate = Client.ServerNow.Date;
        }

        protected override void OnCurrentItemChanged()
        {
            base.OnCurrentItemChanged();
            if (CurrentItem != null)
            {
                OnPropertyChanged("Firm");
                OnPropertyChanged("PaymentPlans");
                // Reading UnplannedAmount here rebuilds the plans from the new order and refreshes
                // the offered amount.
                OnPaymentPlansChanged();
            }
        }
        #endregion
    }
}
