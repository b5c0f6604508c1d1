using System.Windows.Input;
using ERP.Service;
using ERP.Service.Framework;
using ERP.Model;
using ERP.Model.Purchasing;
using ERP.Service.Framework.Attributes;

namespace ERP.Service.Purchasing
{
    public class ReturnOrderItemService : PurchasingOrderItemService
    {
        public ReturnOrderItemService(CanceledOrderService orderService) : base(orderService)
        {
        }

        /// <summary>
        /// Set when the return line comes from an existing purchase line; what is left of that line's
        /// quantity then limits how much can be returned.
        /// </summary>
        PurchasingOrderItem _purchasingOrderItem;
        public PurchasingOrderItem PurchasingOrderItem
        {
            get
            {
                return _purchasingOrderItem;
            }
            set
            {
                _purchasingOrderItem = value;
                OnPropertyChanged("PurchasingOrderItem");
                OnPropertyChanged("MinusQuantityEnabled");
                OnPropertyChanged("PlusQuantityEnabled");
                OnPropertyChanged("PurchasingOrderAmount");
                OnPropertyChanged("IsAutoInit");
            }
        }

        public decimal PurchasingOrderAmount
        {
            get
            {
                if (PurchasingOrderItem == null)
                    return 0;

                return PurchasingOrderItem.RemainingAmount;
            }
        }
        
        public bool IsAutoInit
        {
            get
            {
                return PurchasingOrderItem != null;
            }
        }

        public override bool MinusQuantityEnabled
        {
            get
            {
                return QuantityChangeEnabled && Amount > 0;
            }
        }

        public override bool PlusQuantityEnabled
        {
            get
            {
                // Without a source line there is no limit; with one, the quantity may rise only
                // while it is below what is left of the purchased quantity.
                return QuantityChangeEnabled && (!IsAutoInit || PurchasingOrderAmount > Amount);
            }
        }

        ICommand _deleteAllCommand;
        public ICommand DeleteAllCommand
        {
            get
            {
                return _deleteAllCommand ?? (_deleteAllCommand = new RelayCommand(p =>
                {
                    Amount = 0;
                }));
            }
        }

        ICommand _returnAllCommand;
        public ICommand ReturnAllCommand
        {
            get
            {
                return _returnAllCommand ?? (_returnAllCommand = new RelayCommand(p =>
                {
                    // Returns all that is left of the purchased quantity, or 0 when there is no source line.
                    Amount = PurchasingOrderAmount;
                }));
            }
        }
    }
}
