using ERP.Model.Purchasing;
using ERP.Service.Framework;
using System;

namespace ERP.Service.Purchasing
{
    /// <summary>
    /// One instalment of a purchasing order on the payment screen. Amount, Paid and PaidDate are
    /// edited here and written to the plan only by Save, so the order is untouched until payment.
    /// </summary>
    public class PurchasingPaymentPlanService : ServiceBase
    {
        private PurchasingPaymentPlan _paymentPlan;
        public PurchasingPaymentPlan PaymentPlan
        {
            get { return _paymentPlan; }
            set
            {
                _paymentPlan = value;
                _amount = value.Amount;
                _paid = value.Paid;
                _paidDate = value.PaidDate;
                OnPropertyChanged("PaymentPlan");
                OnPropertyChanged("Amount");
                OnPropertyChanged("Paid");
                OnPropertyChanged("PaidDate");
                OnPropertyChanged("Date");
            }
        }

        public PurchasingOrder Order { get; set; }

        /// <summary>
        /// Told +Amount when the instalment is ticked and -Amount when it is unticked.
        /// </summary>
        public Action<decimal> PaidChanged { get; set; }

        /// <summary>
        /// Set on the plan split off by a payment; it is added to its order instead of being saved.
        /// </summary>
        public bool NewPayment { get; set; }

        public DateTime Date
        {
            get { return PaymentPlan.Date; }
        }

        private decimal _amount;
        public decimal Amount
        {
            get { return _amount; }
            set
            {
                _amount = value;
                OnPropertyChanged("Amount");
            }
        }

        private bool _paid;
        public bool Paid
        {
            get { return _paid; }
            set
            {
                if (_paid != value)
                {
                    _paid = value;
                    PaidChanged?.Invoke(value ? Amount : -Amount);
                }
                OnPropertyChanged("Paid");
            }
        }

        private DateTime? _paidDate;
        public DateTime? PaidDate
        {
            get { return _paidDate; }
            set
            {
                _paidDate = value;
                OnPropertyChanged("PaidDate");
            }
        }

        public void Save()
        {
            PaymentPlan.Amount = Amount;
            PaymentPlan.Paid = Paid;
            PaymentPlan.PaidDate = PaidDate;
        }
    }
}
