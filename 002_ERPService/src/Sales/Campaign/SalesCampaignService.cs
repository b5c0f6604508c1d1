/*
 * Edits one sales campaign through bindable copies of its fields. OnCurrentItemChanged loads each
 * field from CurrentItem, and OnBeforeSave writes them all back. Each time rule is wrapped in a
 * DateTimeConditionService row that is given this service; GetItem unwraps the rows on save.
 * Discount items are moved between the model's list and DiscountConditions directly. Saving is
 * blocked by an empty name, an end date before the start date, or any row that cannot be saved.
 */
using ERP.Model.Catalog;
using ERP.Model.Sales.Campaign;
using ERP.Service.Framework;
using ERP.Service.Framework.Attributes;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace ERP.Service.Sales.Campaign
{
    /// <summary>
    /// Kampanya: a campaign with its dates, its order discount and its time rules, one
    /// DateTimeConditionService row each.
    /// </summary>
    [Authentication(Modul = "CampaignManagement")]
    public class SalesCampaignService : EntityServiceBase<SalesCampaign>
    {
        #region Properties
        private string _name;
        public string Name
        {
            get { return _name; }
            set
            {
                // The Name setter raises errors for Name itself, so the empty-name message appears
                // or clears as the user types.
                _name = value;
                OnPropertyChanged("Name");
                InvokeErrorsChanged("Name");
            }
        }

        /// <summary>
        /// These auto-properties raise no change notice of their own when the load or new-item code
        /// sets them.
        /// </summary>
        public bool IsActive { get; set; }

        private DateTime _startDate;
        public DateTime StartDate
        {
            get { return _startDate; }
            set
            {
                _startDate = value;
                OnPropertyChanged("StartDate");
                // The setter refreshes EndDate's errors, not StartDate's, because the only date
                // rule is reported on EndDate. Moving the start past the end flags the end field.
                InvokeErrorsChanged("EndDate");
            }
        }

        private DateTime _endDate;
        public DateTime EndDate
        {
            get { return _endDate; }
            set
            {
                _endDate = value;
                OnPropertyChanged("EndDate");
                InvokeErrorsChanged("EndDate");
            }
        }

        public bool CustomerRequired { get; set; }

        public decimal OrderTotalPriceLimit { get; set; }

        public decimal DiscountRate { get; set; }

        public decimal DiscountAmount { get; set; }

        private ObservableCollection<DateTimeConditionService> _dateTimeConditions;
        /// <summary>
        /// The time rules; the campaign holds when any one of them holds, and always when there
        /// is none.
        /// </summary>
        public ObservableCollection<DateTimeConditionService> DateTimeConditions
        {
            get
            {
                // The collection is created on first read, so the getter never returns null.
                // OnCurrentItemChanged and OnBeforeSave rely on that.
                if (_dateTimeConditions == null)
                {
                    _dateTimeConditions = new ObservableCollection<DateTimeConditionService>();
                }
                return _dateTimeConditions;
            }
        }

        private ObservableCollection<DiscountItem> _discountConditions;
        /// <summary>
        /// The line discounts, by product or category, that the sale applies to matching lines.
        /// </summary>
        public ObservableCollection<DiscountItem> DiscountConditions
        {
            get
            {
                if (_discountConditions == null)
                {
                    _discountConditions = new ObservableCollection<DiscountItem>();
                }
                return _discountConditions;
            }
        }

        public List<Product> Products
        {
            // Products and Categories query DataSource and build a new list on every read.
            get { return DataSource.Products.GetItems().ToList(); }
        }

        public List<Category> Categories
        {
            get { return DataSource.Categories.GetItems().ToList(); }
        }
        #endregion

        #region Validation
        protected override bool HasErrors
        {
            // Equal dates pass, because only a strictly earlier end fails. A row's failed
            // CanBeSaved blocks saving but has no message in GetValidationText.
            get { return string.IsNullOrEmpty(Name) || EndDate < StartDate || DateTimeConditions.Any(c => !c.CanBeSaved); }
        }

        protected override IEnumerable GetValidationText(string propertyName)
        {
            if (propertyName == "Name" && string.IsNullOrEmpty(Name))
            {
                // Messages are given only for Name and EndDate. Other properties fall through to
                // the base.
                return new List<string> { "Alan boş bırakılamaz!" };
            }
            if (propertyName == "EndDate" && EndDate < StartDate)
            {
                return new List<string> { "Bitiş tarihi başlangıç tarihinden önce olamaz!" };
            }
            return base.GetValidationText(propertyName);
        }

        protected override bool ValidateSave()
        {
            if (HasErrors)
            {
                // Both fields are refreshed so that their messages show even if the user never
                // touched them. Base validation is then skipped.
                InvokeErrorsChanged("Name");
                InvokeErrorsChanged("EndDate");
                return false;
            }
            return base.ValidateSave();
        }
        #endregion

        #region Overrides
        protected override void OnCurrentItemChanged()
        {
            base.OnCurrentItemChanged();
            Name = CurrentItem.Name;
            IsActive = CurrentItem.IsActive;
            StartDate = CurrentItem.StartDate;
            EndDate = CurrentItem.EndDate;
            CustomerRequired = CurrentItem.CustomerRequired;
            OrderTotalPriceLimit = CurrentItem.OrderTotalPriceLimit;
            DiscountRate = CurrentItem.DiscountRate;
            DiscountAmount = CurrentItem.DiscountAmount;
            // Clearing first keeps rows of the previously shown campaign from staying. A null
            // model list leaves the collection empty.
            DateTimeConditions.Clear();
            if (CurrentItem.DateTimeConditions != null)
            {
                foreach (var condition in CurrentItem.DateTimeConditions)
                {
                    // The row is given this service and wraps the model condition.
                    DateTimeConditions.Add(new DateTimeConditionService(this) { Item = condition });
                }
            }
            DiscountConditions.Clear();
            if (CurrentItem.DiscountConditions != null)
            {
                foreach (var condition in CurrentItem.DiscountConditions)
                {
                    DiscountConditions.Add(condition);
                }
            }
        }

        /// <summary>
        /// A new campaign is active from today for a month.
        /// </summary>
        protected override void OnAfterCreateNewItem()
        {
            base.OnAfterCreateNewItem();
            IsActive = true;
            // Date drops the time of day. StartDate is set before EndDate, so the end date is
            // worked out from the new start. For a start of 31 January, AddMonths clamps the end
            // to the last day of February.
            StartDate = Client.LocalNow.Date;
            EndDate = StartDate.AddMonths(1);
        }

        protected override void OnBeforeSave()
        {
            base.OnBeforeSave();
            CurrentItem.Name = Name;
            CurrentItem.IsActive = IsActive;
            CurrentItem.StartDate = StartDate;
            CurrentItem.EndDate = EndDate;
            CurrentItem.CustomerRequired = CustomerRequired;
            CurrentItem.OrderTotalPriceLimit = OrderTotalPriceLimit;
            CurrentItem.DiscountRate = DiscountRate;
            CurrentItem.DiscountAmount = DiscountAmount;
            // The model's lists are replaced with new ones built from the current rows. Removed
            // rows are therefore dropped from the campaign.
            CurrentItem.DateTimeConditions = DateTimeConditions.Select(c => c.GetItem()).ToList();
            CurrentItem.DiscountConditions = DiscountConditions.ToList();
        }
        #endregion

        #region Commands
        private ICommand _addDateTimeConditionCommand;
        /// <summary>
        /// Adds a whole-day rule; a period or hours are then chosen on its row.
        /// </summary>
        public ICommand AddDateTimeConditionCommand
        {
            get
            {
                if (_addDateTimeConditionCommand == null)
                {
                    // The command is built once and reused on every later read.
                    _addDateTimeConditionCommand = new RelayCommand(p =>
                    {
                        // A new rule starts with FullDay set to true.
                        DateTimeConditions.Add(new DateTimeConditionService(this) { Item = new DateTimeCondition { FullDay = true } });
                    });
                }
                return _addDateTimeConditionCommand;
            }
        }
        #endregion
    }
}
