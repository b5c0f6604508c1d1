/*
 * Wraps one DateTimeCondition for an editing view as a child of a SalesCampaignService, raising
 * property-change notifications for bound controls. Times of day are shown as DateTime values on
 * DateTime.MinValue and written back to the item as TimeSpan. Stored weekday values are mapped to
 * DatePeriodDayModel entries from the data source and cached. Assigning Item clears these caches,
 * and GetItem copies the weekday selection back into the item before returning it.
 */
using ERP.Model;
using ERP.Model.Common.Forms;
using ERP.Model.Sales.Campaign;
using ERP.Service.Framework;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Windows.Input;

namespace ERP.Service.Sales.Campaign
{
    public class DateTimeConditionService : ChildServiceBase
    {
        private DateTimeCondition _item;
        private DateTime? _startTime;
        private DateTime? _endTime;
        private List<DatePeriodDayModel> _days;
        private ICommand _deleteCommand;

        public DateTimeConditionService(SalesCampaignService campaignService)
            : base(campaignService)
        {
        }


        public SalesCampaignService CampaignService
        {
            get
            {
                // The `as` cast yields null when the parent is some other service type.
                return ParentService as SalesCampaignService;
            }
        }

        public DateTimeCondition Item
        {
            get
            {
                return _item;
            }

            set
            {
                _item = value;
                // Clearing the caches makes the StartTime, EndTime and Days getters rebuild from
                // the new item on their next read; without it they would keep showing the previous
                // condition's values.
                _days = null;
                _startTime = null;
                _endTime = null;
                OnPropertyChanged("Days");
                OnPropertyChanged("StartTime");
                OnPropertyChanged("EndTime");
                OnPropertyChanged("OrderItem");
                OnPropertyChanged("RemoveEnabled");
                OnPropertyChanged("QuantityChangeEnabled");
            }
        }

        public bool FullDay
        {
            get
            {
                // FullDay, the time and period properties and Days all dereference Item, so Item
                // must be assigned before any binding reads them.
                return Item.FullDay;
            }

            set
            {
                Item.FullDay = value;
                OnPropertyChanged("FullDay");
                OnPropertyChanged("TimeEnabled");
            }
        }


        public bool TimeEnabled
        {
            get
            {
                return !FullDay;
            }
        }
      



        public DateTime? StartTime
        {
            get
            {
                if (!_startTime.HasValue)
                {
                    if (Item.StartTime.HasValue)
                    {
                        // The stored TimeSpan is placed on DateTime.MinValue so a DateTime-based
                        // picker can bind to it; 08:30 becomes MinValue plus 8 h 30 min, and its
                        // TimeOfDay gives 08:30 back in the setter.
                        _startTime = DateTime.MinValue.Add(Item.StartTime.Value);
                    }
                    else
                    {
                        // With no stored time the display falls back to midnight, while
                        // Item.StartTime stays null until a value is set.
                        _startTime = DateTime.MinValue;
                    }
                }

                return _startTime;
            }

            set
            {
                _startTime = value;
                // A null value only clears the cache and leaves Item.StartTime as it was, so the
                // next read rebuilds from the item.
                if (_startTime.HasValue)
                {
                    Item.StartTime = _startTime.Value.TimeOfDay;
                }
                OnPropertyChanged("StartTime");
            }
        }

        public DateTime? EndTime
        {
            get
            {
                if (!_endTime.HasValue)
                {
                    if (Item.EndTime.HasValue)
                    {
                        _endTime = DateTime.MinValue.Add(Item.EndTime.Value);
                    }
                    else
                    {
                        _endTime = DateTime.MinValue;
                    }
                }

                return _endTime;
            }

            set
            {
                _endTime = value;
                // As with StartTime, only the time-of-day part is kept; the date part of the
                // picked value is dropped.
                if (_endTime.HasValue)
                {
                    Item.EndTime = _endTime.Value.TimeOfDay;
                }
                OnPropertyChanged("EndTime");
            }
        }

        public DatePeriod DatePeriod
        {
            get
            {
                return Item.DatePeriod;
            }

            set
            {                
                    Item.DatePeriod = value;
                    OnPropertyChanged("DatePeriod");
                    OnPropertyChanged("DatePeriodEnabled");                
            }
        }

        public bool DatePeriodEnabled
        {
            get
            {
                // A period equal to the type's default value counts as no period chosen.
                return DatePeriod != default(DatePeriod);
            }
        }

        public bool CanBeSaved
        {
            get
            {
                // Saving needs either a time range, meaning not full day, or a chosen date period.
                return TimeEnabled || DatePeriodEnabled;
            }
        }
        

        public List<DatePeriodDayModel> Days
        {
            get
            {
                if (_days == null)
                {
                    _days = new List<DatePeriodDayModel>();
                    if (Item.Days != null)
                    {
                        foreach (var item in Item.Days)
                        {
                            // Each stored day value is looked up among PeriodValues; a value with
                            // no match adds null to the list.
                            _days.Add(PeriodValues.FirstOrDefault(p => p.Value == item));
                        }
                    }
                }
                return _days;
            }
        }

        public List<DatePeriod> DatePeriods
        {
            get
            {
                return DataSource.DatePeriods;                 
            }
        }

        public List<DatePeriodDayModel> PeriodValues
        {
            get
            {
                return DataSource.DatePeriodWeekDays;
            }
        }

        public bool DeleteEnabled
        {
            get
            {
                return true;
            }
        }

        public DateTimeCondition GetItem()
        {
            if (DatePeriodEnabled)
            {
                // Weekdays are written back only when a date period is chosen; otherwise they are
                // cleared so an old selection is not kept on the item.
                Item.Days = Days.Select(d => d.Value).ToList();
            }
            else
            {
                Item.Days = null;
            }

            return Item;
        }


        public ICommand DeleteCommand
        {
            get
            {
                if (_deleteCommand == null)
                {
                    // The command is created once and reused on later reads.
                    _deleteCommand = new RelayCommand(o =>
                    {
                        // Removing this wrapper from the parent's collection is the whole delete;
                        // the command parameter is ignored.
                        CampaignService.DateTimeConditions.Remove(this);

                    });
                }
                return _deleteCommand;
            }
        }

    }
}
