/*
 * Base for report view models that turn a date preset or custom range into a main period, an
 * optional comparison period and arrays of bucket start times, then fill one result set per report
 * parameter. Setting DateTimeFilter adjusts TimePeriod. When AutoUpdateTimes is on, SetDate then
 * fills the dates, and UpdateDateRange rebuilds the buckets, awaits LoadDataLists and calls
 * GetResult. GetResult runs Clear, OnBeforeCalculate, CalculateResultSets and OnAfterCalculate
 * under a one-slot semaphore. The lazy lists are built once by overridable factories, and the
 * time-period list is rebuilt after its field is nulled. Derived classes supply the presets, the
 * data loading and the calculation, while the axis formatters turn chart positions into labels.
 */
using ERP.Model;
using ERP.Model.Authentication;
using PRISAREN.Client;
using ERP.Service.Framework;
using ERP.Service.Framework.Attributes;
using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace ERP.Service.Raports
{
    /// <summary>
    /// Derived classes must implement GetDateTimeFilters, LoadDataLists and CalculateResultSets;
    /// every other hook here has a default or empty body.
    /// </summary>
    [Authentication]
    public abstract class BaseReportService : ServiceBase
    {
        /// <summary>
        /// Copied into AggregationEnabled of each ReportResultSet when LoadResultSetCollection
        /// builds the cached ResultSets, so changing it after ResultSets was first read does not
        /// reach sets that already exist.
        /// </summary>
        public bool AggregationSummaryEnabled { get; set; } = true;

        /// <summary>
        /// Stored value behind CalculateDetails; the getter ignores it while Summary is true.
        /// </summary>
        private bool _calculateDetails = true;

        #region Fields

        /// <summary>
        /// When true, setting TimePeriod, DateTimeFilter or EndDate starts a recalculation; when
        /// false those setters only store the value and raise notifications.
        /// </summary>
        public bool AutoUpdateTimes { get; set; }

        private ReportTimePeriod _timePeriod;
        public ReportTimePeriod TimePeriod
        {
            get { return _timePeriod; }
            set
            {
                _timePeriod = value;
                OnPropertyChanged("TimePeriod");

                // UpdateTimes must run before GetResult because OnBeforeCalculate reads
                // Times.Length; the task from GetResult is discarded, so this setter returns
                // before the calculation finishes.
                if (AutoUpdateTimes)
                {
                    UpdateTimes();
                    _ = GetResult();
                }
            }
        }

        private ReportDateTimeFilter _dateTimeFilter;
        public ReportDateTimeFilter DateTimeFilter
        {
            get { return _dateTimeFilter; }
            set
            {
                _dateTimeFilter = value;
                OnPropertyChanged("DateTimeFilter");
                // Runs for every assignment, whatever AutoUpdateTimes is, so the bucket size and
                // the TimePeriods list follow the new preset before any dates are computed.
                UpdateTimePeriod();

                // The preset dates are computed on a thread-pool thread. UpdateDateFilter raises
                // _dateFilterUpdating first, so the EndDate writes made by SetDate do not start a
                // second recalculation from the EndDate setter.
                if (AutoUpdateTimes)
                {
                    //calculate dates
                    var update = Task.Run(async () => await UpdateDateFilter());
                }
            }
        }

        /// <summary>
        /// The value comes from the permission check ActionAllowed performs for the "Enabled"
        /// action name; the property has no setter.
        /// </summary>
        [PermissionAttribute(Type = PermissionType.Action)]
        public bool Enabled { get { return ActionAllowed("Enabled"); } }

        private bool _loading;

        /// <summary>
        /// Protected so derived classes can assign their own formatter; while it is null the getter
        /// builds one from GetYFormatter and caches it.
        /// </summary>
        protected Func<double, string> _yFormatter;
        public Func<double, string> YFormatter
        {
            get
            {
                if (_yFormatter == null)
                {
                    _yFormatter = GetYFormatter();
                }
                return _yFormatter;
            }
        }

        /// <summary>
        /// Label pattern for the X axis, chosen by the current bucket size: Day and Week show the
        /// full date, Hour drops the year and adds the time, and Month shows the culture's full
        /// month name before the year.
        /// </summary>
        private string DateFormat
        {
            get
            {
                switch (TimePeriod)
                {
                    case ReportTimePeriod.Month:
                        return "MMMM.yyyy";
                    case ReportTimePeriod.Week:
                        return "dd.MM.yyyy";
                    case ReportTimePeriod.Day:
                        return "dd.MM.yyyy";
                    case ReportTimePeriod.Hour:
                        return "dd.MM HH:mm";
                    case ReportTimePeriod.Year:
                        return "yyyy";
                    default:
                        return "dd.MM.yyyy";
                }
            }
        }
        /// <summary>
        /// Built once, but the lambda reads Times, CompareTimes and DateFormat each time it is
        /// called, so later changes to the range or bucket size show up without rebuilding it.
        /// </summary>
        private Func<double, string> _xDateFormatter;
        public Func<double, string> XDateFormatter
        {
            get
            {
                if (_xDateFormatter == null)
                {
                    _xDateFormatter = GetXFormatter();
                }
                return _xDateFormatter;
            }
        }

        /// <summary>
        /// The StartDate setter only stores and notifies. All recalculation hangs on EndDate, so
        /// StartDate has to be set first, as SetDate and SetNextDates do.
        /// </summary>
        private DateTime? _startDate;
        /// <summary>
        /// Property by <see cref="DateTimeFilter"/> 
        /// </summary>
        public DateTime? StartDate
        {
            get { return _startDate; }
            set
            {
                _startDate = value;
                OnPropertyChanged("StartDate");
            }
        }


        private DateTime? _endDate;
        /// <summary>
        /// Property by <see cref="DateTimeFilter"/> 
        /// </summary>
        public DateTime? EndDate
        {
            get { return _endDate; }
            set
            {
                _endDate = value;

                // Reacts only to EndDate edits made outside UpdateDateFilter, only to a non-null
                // value, and only when StartDate is already set.
                if (AutoUpdateTimes && !_dateFilterUpdating && _endDate.HasValue)
                {
                    if (StartDate != null)
                    {
                        if (Compare && Summary)
                        {
                            ComparePeriodEndDate = StartDate;
                            // The comparison period is as long as the main one and ends where it
                            // starts. For a start on day 10 and an end on day 17, Subtract gives
                            // -7 days, so the comparison runs from day 3 to day 10.
                            ComparePeriodStartDate = StartDate.Value.AddDays(StartDate.Value.Subtract(EndDate.Value).TotalDays);
                        }

                        // Dropping the cached list makes the next read of TimePeriods rebuild it
                        // from the new range, which is what the Special preset needs because its
                        // choices depend on the range length.
                        _timePeriods = null;
                        OnPropertyChanged("TimePeriods");

                        // If the current bucket size is no longer offered, the first allowed one
                        // is taken through the TimePeriod setter, which with AutoUpdateTimes on
                        // starts its own GetResult. The semaphore in GetResult then runs that call
                        // and the one started below one after the other.
                        if (!TimePeriods.Contains(TimePeriod))
                        {
                            TimePeriod = TimePeriods.FirstOrDefault();
                        }

                        // Not awaited: the setter returns at once, and Loading reports progress
                        // while the range is reloaded on the thread pool.
                        Task.Run(async () => await UpdateDateRange());
                    }
                }

                OnPropertyChanged("EndDate");
            }
        }


        private bool _compare;
        public bool Compare
        {
            get { return _compare; }
            set
            {
                _compare = value;
                OnPropertyChanged("Compare");
            }
        }

        /// <summary>
        /// Raises no change notification. It decides whether the EndDate setter moves the
        /// comparison period, whether UpdateTimePeriod turns Hour into Day, and whether
        /// CalculateDetails can be true.
        /// </summary>
        public bool Summary { get; set; }

        private DateTime? _comparePeriodStartDate;
        public DateTime? ComparePeriodStartDate
        {
            get { return _comparePeriodStartDate; }
            set
            {
                _comparePeriodStartDate = value;
                OnPropertyChanged("ComparePeriodStartDate");
            }
        }


        private DateTime? _comparePeriodEndDate;
        public DateTime? ComparePeriodEndDate
        {
            get { return _comparePeriodEndDate; }
            set
            {
                _comparePeriodEndDate = value;
                OnPropertyChanged("ComparePeriodEndDate");
            }
        }

        /// <summary>
        /// The lazy lists below use double-checked locking on this object.
        /// </summary>
        private List<ReportParameter> _availableParameters;
        /// <summary>
        /// Filled once by GetAvailableParameters. The backing field is never reset in this class,
        /// so the parameter list stays fixed for the life of the instance.
        /// </summary>
        public List<ReportParameter> AvailableParameters
        {
            get
            {
                if (_availableParameters == null)
                {
                    lock (this)
                    {
                        if (_availableParameters == null)
                        {
                            _availableParameters = GetAvailableParameters();
                        }
                    }
                }
                return _availableParameters;
            }
        }

        /// <summary>
        /// With the default empty list, LoadResultSetCollection produces no result sets, and Clear
        /// and OnBeforeCalculate have nothing to do.
        /// </summary>
        protected virtual List<ReportParameter> GetAvailableParameters()
        {
            return new List<ReportParameter>();
        }

        private ResultSetCollection _resultSets;
        /// <summary>
        /// Built once from AvailableParameters, one ReportResultSet per parameter, and reused
        /// across calculations; Clear empties each set instead of replacing the collection.
        /// </summary>
        public ResultSetCollection ResultSets
        {
            get
            {
                if (_resultSets == null)
                {
                    lock (this)
                    {
                        if (_resultSets == null)
                        {
                            _resultSets = LoadResultSetCollection();
                        }
                    }
                }
                return _resultSets;
            }
        }

        public List<ResultSetByParameter> ResultSetByParameterList { get; set; }

        #region TimePeriods

        private List<ReportTimePeriod> _timePeriods;
        /// <summary>
        /// Unlike the other lazy lists, this one is rebuilt: UpdateTimePeriod and the EndDate
        /// setter null the field, and the next read calls GetAvailableTimePeriods under the same
        /// lock.
        /// </summary>
        public List<ReportTimePeriod> TimePeriods
        {
            get
            {
                if (_timePeriods == null)
                {
                    lock (this)
                    {
                        if (_timePeriods == null)
                        {
                            _timePeriods = GetAvailableTimePeriods();
                        }
                    }
                }
                return _timePeriods;
            }
        }

        private List<ReportDateTimeFilter> _dateTimeFilters;
        /// <summary>
        /// Built once from the abstract GetDateTimeFilters, so each derived report chooses which
        /// presets it offers.
        /// </summary>
        public List<ReportDateTimeFilter> DateTimeFilters
        {
            get
            {
                if (_dateTimeFilters == null)
                {
                    lock (this)
                    {
                        if (_dateTimeFilters == null)
                        {
                            _dateTimeFilters = GetDateTimeFilters();
                        }
                    }
                }
                return _dateTimeFilters;
            }
        }

        /// <summary>
        /// Supplies the presets this report offers; DateTimeFilters calls it once and caches the
        /// list.
        /// </summary>
        protected abstract List<ReportDateTimeFilter> GetDateTimeFilters();

        /// <summary>
        /// Keeps bucket counts manageable by tying the bucket sizes offered to the range: day-long
        /// presets offer only Hour, year-long ones drop Hour, and quarters allow up to Month.
        /// Special is sized by its own range, so 20 days offers Hour, Day and Week. Special without
        /// both dates, or a preset not listed, falls through to DataSource.GetEnumValues.
        /// </summary>
        protected virtual List<ReportTimePeriod> GetAvailableTimePeriods()
        {
            switch (DateTimeFilter)
            {
                case ReportDateTimeFilter.Today:
                case ReportDateTimeFilter.Yestarday:
                    return new List<ReportTimePeriod>() { ReportTimePeriod.Hour };
                case ReportDateTimeFilter.LastWeek:
                case ReportDateTimeFilter.LastTwoWeek:
                case ReportDateTimeFilter.NextWeek:
                case ReportDateTimeFilter.NextTwoWeek:
                    return new List<ReportTimePeriod>() { ReportTimePeriod.Hour, ReportTimePeriod.Day };
                case ReportDateTimeFilter.LastMonth:
                case ReportDateTimeFilter.NextMonth:
                    return new List<ReportTimePeriod>() { ReportTimePeriod.Hour, ReportTimePeriod.Day, ReportTimePeriod.Week };
                case ReportDateTimeFilter.LastQuarter:
                case ReportDateTimeFilter.NextQuarter:
                    return new List<ReportTimePeriod>() { ReportTimePeriod.Hour, ReportTimePeriod.Day, ReportTimePeriod.Week, ReportTimePeriod.Month };
                case ReportDateTimeFilter.LastYear:
                case ReportDateTimeFilter.NextYear:
                    return new List<ReportTimePeriod>() { ReportTimePeriod.Day, ReportTimePeriod.Week, ReportTimePeriod.Month };
                case ReportDateTimeFilter.Special:
                    if (StartDate.HasValue && EndDate.HasValue)
                    {
                        // TotalDays keeps fractions, so a range of 1.5 days fails the first test
                        // and is offered Hour and Day.
                        var difference = EndDate.Value.Subtract(StartDate.Value).TotalDays;
                        if (difference <= 1)
                        {
                            return new List<ReportTimePeriod>() { ReportTimePeriod.Hour };
                        }
                        else if (difference <= 7)
                        {
                            return new List<ReportTimePeriod>() { ReportTimePeriod.Hour, ReportTimePeriod.Day };
                        }
                        else if (difference <= 30)
                        {
                            return new List<ReportTimePeriod>() { ReportTimePeriod.Hour, ReportTimePeriod.Day, ReportTimePeriod.Week };
                        }
                        else if (difference <= 90)
                        {
                            return new List<ReportTimePeriod>() { ReportTimePeriod.Hour, ReportTimePeriod.Day, ReportTimePeriod.Week, ReportTimePeriod.Month };
                        }
                        else if (difference <= 365)
                        {
                            return new List<ReportTimePeriod>() { ReportTimePeriod.Day, ReportTimePeriod.Week, ReportTimePeriod.Month };
                        }
                        else
                        {
                            return new List<ReportTimePeriod>() { ReportTimePeriod.Week, ReportTimePeriod.Month, ReportTimePeriod.Year };
                        }
                    }
                    break;
            }
            return DataSource.GetEnumValues<ReportTimePeriod>();
        }


        /// <summary>
        /// Moves TimePeriod to a size that suits the new preset without going through its setter.
        /// Today and Yesterday force Hour. Presets up to a month turn Year or Month into Week,
        /// quarter and year presets turn Year into Month, and Hour becomes Day while Summary is
        /// set. Special returns before the TimePeriods cache is cleared, so its list is refreshed
        /// by the EndDate setter instead.
        /// </summary>
        protected virtual void UpdateTimePeriod()
        {
            ReportTimePeriod newValue = TimePeriod;
            switch (DateTimeFilter)
            {
                case ReportDateTimeFilter.Today:
                case ReportDateTimeFilter.Yestarday:
                    newValue = ReportTimePeriod.Hour;
                    break;
                case ReportDateTimeFilter.LastWeek:
                case ReportDateTimeFilter.LastTwoWeek:
                case ReportDateTimeFilter.NextWeek:
                case ReportDateTimeFilter.NextTwoWeek:
                case ReportDateTimeFilter.LastMonth:
                case ReportDateTimeFilter.NextMonth:

                    // Week is offered for every preset in this group except the week-long ones,
                    // for which GetAvailableTimePeriods lists only Hour and Day.
                    if (newValue == ReportTimePeriod.Year || newValue == ReportTimePeriod.Month)
                    {
                        newValue = ReportTimePeriod.Week;
                    }
                    else if (newValue == ReportTimePeriod.Hour && Summary)
                    {
                        newValue = ReportTimePeriod.Day;
                    }
                    break;
                case ReportDateTimeFilter.LastQuarter:
                case ReportDateTimeFilter.LastYear:
                case ReportDateTimeFilter.NextQuarter:
                case ReportDateTimeFilter.NextYear:

                    // For LastQuarter with Year selected, the bucket becomes Month, which that
                    // preset offers. For LastYear with Hour and Summary, it becomes Day.
                    if (newValue == ReportTimePeriod.Year)
                    {
                        newValue = ReportTimePeriod.Month;
                    }
                    else if (newValue == ReportTimePeriod.Hour && Summary)
                    {
                        newValue = ReportTimePeriod.Day;
                    }
                    break;
                case ReportDateTimeFilter.Special:
                    return;
            }

            // Writes the backing field directly, so the TimePeriod setter's own recalculation is
            // skipped; the DateTimeFilter setter that calls this method starts the recalculation
            // itself.
            if (newValue != TimePeriod)
            {
                _timePeriod = newValue;
                OnPropertyChanged("TimePeriod");
            }
            // Cleared for every preset except Special, so the next read of TimePeriods reflects
            // the preset just chosen.
            _timePeriods = null;
            OnPropertyChanged("TimePeriods");
        }
        #endregion

        /// <summary>
        /// Caches of bucket starts for the main and comparison ranges. Each stays null until read
        /// while its two dates are set, and UpdateTimes clears both.
        /// </summary>
        private DateTime[] _times;
        private DateTime[] _compareTimes;
        private double _timesMin;
        private double _timesMax;

        /// <summary>
        /// Computed with the TimePeriod current on first read and kept until UpdateTimes clears it;
        /// it stays null while either date is null.
        /// </summary>
        public DateTime[] Times
        {
            get
            {
                if (_times == null)
                {
                    if (StartDate != null && EndDate != null)
                    {
                        _times = calculateTimePeriods(StartDate.Value, EndDate.Value);
                    }
                }
                return _times;
            }
        }

        public DateTime[] CompareTimes
        {
            get
            {
                if (_compareTimes == null)
                {
                    if (ComparePeriodStartDate != null && ComparePeriodEndDate != null)
                    {
                        _compareTimes = calculateTimePeriods(ComparePeriodStartDate.Value, ComparePeriodEndDate.Value);
                    }
                }
                return _compareTimes;
            }
        }

        /// <summary>
        /// Builds the array of bucket starts from startDate's midnight. Day over 7 days gives 7
        /// days, Week over 30 days gives 4 starts 7 days apart, and Hour gives 24 per whole day, so
        /// a range under one day gives an empty array. Month counts calendar months crossed, so
        /// January to April gives 3, while Year counts inclusively, so a single calendar year gives
        /// 1.
        /// </summary>
        protected DateTime[] calculateTimePeriods(DateTime startDate, DateTime endDate)
        {
            var resultCount = 0;
            int dateIncrement = 0;

            switch (TimePeriod)
            {
                case ReportTimePeriod.Month:
                    resultCount = (endDate.Year - startDate.Year) * 12 + endDate.Month - startDate.Month;
                    dateIncrement = 1;
                    break;
                case ReportTimePeriod.Week:
                    resultCount = (int)(endDate.Subtract(startDate).TotalDays / 7);
                    dateIncrement = 7;
                    break;
                case ReportTimePeriod.Day:
                    resultCount = (int)endDate.Subtract(startDate).TotalDays;
                    dateIncrement = 1;
                    break;
                case ReportTimePeriod.Hour:
                    resultCount = ((int)endDate.Subtract(startDate).TotalDays) * 24;
                    dateIncrement = 1;
                    break;
                case ReportTimePeriod.Year:
                    resultCount = (endDate.Year - startDate.Year) + 1;
                    dateIncrement = 1;
                    break;
            }

            // The count is negative when endDate is earlier than startDate, and allocating an
            // array with a negative size throws OverflowException.
            var times = new DateTime[resultCount];
            var currentDate = startDate.Date;

            for (int i = 0; i < resultCount; i++)
            {
                times[i] = currentDate;
                switch (TimePeriod)
                {
                    case ReportTimePeriod.Hour:
                        currentDate = currentDate.AddHours(dateIncrement);
                        break;
                    case ReportTimePeriod.Day:
                    case ReportTimePeriod.Week:
                        currentDate = currentDate.AddDays(dateIncrement);
                        break;
                    case ReportTimePeriod.Month:
                        currentDate = currentDate.AddMonths(dateIncrement);
                        break;
                    case ReportTimePeriod.Year:
                        currentDate = currentDate.AddYears(dateIncrement);
                        break;
                }
                // Once a step passes endDate, every remaining slot holds endDate. For Year, a
                // range from one mid-year to the next gives the start's midnight, then endDate
                // instead of a start one year on.
                if (currentDate > endDate)
                {
                    currentDate = endDate;
                }
            }

            return times;
        }

        /// <summary>
        /// Returns the index of the bucket whose start is at or before datetime, where periods
        /// holds ascending bucket starts. Values before the first start map to 0 and values after
        /// the last start map to the last index. A value equal to a boundary starts that bucket:
        /// with starts {1, 2, 3}, 2.5 returns 1 and 3 returns 2. periods must not be empty, since
        /// periods[0] is read first.
        /// </summary>
        protected int GetTimePeriodIndex(DateTime datetime, DateTime[] periods)
        {
            if (periods[0] > datetime)
            {
                return 0;
            }

            for (int i = 1; i < periods.Length; i++)
            {
                if (periods[i] > datetime)
                {
                    if (periods[i - 1] > datetime)
                    {
                        break;
                    }

                    return i - 1;
                }
            }

            return periods.Length - 1;
        }

        /// <summary>
        /// Axis bounds for the chart. UpdateTimes sets TimesMax to the bucket count, and TimesMin
        /// changes only through its setter.
        /// </summary>
        public double TimesMin
        {
            get { return _timesMin; }
            set
            {
                _timesMin = value;
                OnPropertyChanged("TimesMin");
            }
        }

        public double TimesMax
        {
            get { return _timesMax; }
            set
            {
                _timesMax = value;
                OnPropertyChanged("TimesMax");
            }
        }

        /// <summary>
        /// False by default; a derived class that overrides AddFilter and RemoveFilter overrides
        /// this to enable the filter command.
        /// </summary>
        public virtual bool AddFilterEnabled { get { return false; } }

        #endregion


        /// <summary>
        /// Rebuilds the buckets before LoadDataLists and GetResult so both see arrays that match
        /// the current range and bucket size. Loading stays true across the data load as well as
        /// the calculation.
        /// </summary>
        private async Task UpdateDateRange()
        {
            Loading = true;
            try
            {
                UpdateTimes();
                await LoadDataLists();
                await GetResult();
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                Loading = false;
            }
        }

        /// <summary>
        /// Loads whatever data the derived report needs for the current range; it is awaited before
        /// GetResult so the calculation works on fresh data.
        /// </summary>
        protected abstract Task LoadDataLists();

        public bool Loading
        {
            get { return _loading; }
            set
            {
                _loading = value;
                OnPropertyChanged("Loading");
            }
        }

        /// <summary>
        /// True while UpdateDateFilter runs, including its recalculation, so the EndDate setter
        /// ignores the dates SetDate writes.
        /// </summary>
        private bool _dateFilterUpdating;
        /// <summary>
        /// Returns false when SetDate does not handle the preset, so Refresh can fall back to
        /// recalculating the existing range. The finally block clears the flag even when SetDate or
        /// the recalculation throws.
        /// </summary>
        private async Task<bool> UpdateDateFilter()
        {

            try
            {
                _dateFilterUpdating = true;
                if (SetDate())
                {
                    await UpdateDateRange();
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                _dateFilterUpdating = false;
            }
        }

        /// <summary>
        /// Sets the main range, and the comparison range when Compare is set, for the preset. Each
        /// end date of a Last preset is midnight after today, so today is included; a Next preset
        /// starts at today's midnight. Each comparison period ends where the main range starts.
        /// Returns false for Special, leaving the dates as they are, so callers fall back to the
        /// existing range.
        /// </summary>
        protected virtual bool SetDate()
        {
            switch (DateTimeFilter)
            {
                case ReportDateTimeFilter.Today:
                    // One day from today's midnight to the next midnight; the comparison is
                    // yesterday.
                    StartDate = Client.LocalNow.Date;
                    EndDate = Client.LocalNow.AddDays(1).Date;
                    if (Compare)
                    {
                        ComparePeriodStartDate = Client.LocalNow.AddDays(-1).Date;
                        ComparePeriodEndDate = StartDate;
                    }
                    break;
                case ReportDateTimeFilter.Yestarday:
                    StartDate = Client.LocalNow.AddDays(-1).Date;
                    EndDate = Client.LocalNow.Date;
                    if (Compare)
                    {
                        ComparePeriodStartDate = Client.LocalNow.AddDays(-2).Date;
                        ComparePeriodEndDate = StartDate;
                    }
                    break;
                case ReportDateTimeFilter.LastWeek:
                    // From six days back to tomorrow's midnight gives 7 whole days including
                    // today, and the comparison covers the 7 days before them.
                    StartDate = Client.LocalNow.AddDays(-6).Date;
                    EndDate = Client.LocalNow.AddDays(1).Date;
                    if (Compare)
                    {
                        ComparePeriodStartDate = Client.LocalNow.AddDays(-13).Date;
                        ComparePeriodEndDate = StartDate;
                    }
                    break;
                case ReportDateTimeFilter.LastTwoWeek:
                    StartDate = Client.LocalNow.AddDays(-13).Date;
                    EndDate = Client.LocalNow.AddDays(1).Date;
                    if (Compare)
                    {
                        ComparePeriodStartDate = StartDate.Value.AddDays(-14).Date;
                        ComparePeriodEndDate = StartDate;
                    }
                    break;
                case ReportDateTimeFilter.LastMonth:
                    // Thirty days including today, with a 30-day comparison before them;
                    // LastTwoWeek and LastQuarter follow the same pattern with 14 and 90 days.
                    StartDate = Client.LocalNow.AddDays(-29).Date;
                    EndDate = Client.LocalNow.AddDays(1).Date;
                    if (Compare)
                    {
                        ComparePeriodStartDate = StartDate.Value.AddDays(-30).Date;
                        ComparePeriodEndDate = StartDate;
                    }
                    break;
                case ReportDateTimeFilter.LastQuarter:
                    StartDate = Client.LocalNow.AddDays(-89).Date;
                    EndDate = Client.LocalNow.AddDays(1).Date;
                    if (Compare)
                    {
                        ComparePeriodStartDate = StartDate.Value.AddDays(-90).Date;
                        ComparePeriodEndDate = StartDate;
                    }
                    break;
                case ReportDateTimeFilter.LastYear:
                    // A calendar year ending tomorrow's midnight, with the previous year as
                    // comparison, both measured with AddYears so leap years are handled by
                    // DateTime.
                    StartDate = Client.LocalNow.AddYears(-1).AddDays(1).Date;
                    EndDate = Client.LocalNow.AddDays(1).Date;
                    if (Compare)
                    {
                        ComparePeriodStartDate = Client.LocalNow.AddYears(-2).AddDays(1).Date;
                        ComparePeriodEndDate = StartDate;
                    }
                    break;
                case ReportDateTimeFilter.NextWeek:
                    SetNextDates(Client.LocalNow.Date.AddDays(7));
                    break;
                case ReportDateTimeFilter.NextTwoWeek:
                    SetNextDates(Client.LocalNow.Date.AddDays(14));
                    break;
                case ReportDateTimeFilter.NextMonth:
                    SetNextDates(Client.LocalNow.Date.AddDays(30));
                    break;
                case ReportDateTimeFilter.NextQuarter:
                    SetNextDates(Client.LocalNow.Date.AddDays(90));
                    break;
                case ReportDateTimeFilter.NextYear:
                    SetNextDates(Client.LocalNow.Date.AddYears(1));
                    break;
                case ReportDateTimeFilter.Special:
                    return false;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// A Next preset runs from today's midnight to endDate; its comparison period is as long
        /// and ends today.
        /// </summary>
        private void SetNextDates(DateTime endDate)
        {
            StartDate = Client.LocalNow.Date;
            EndDate = endDate;
            if (Compare)
            {
                // Subtract gives a negative span, so the comparison starts as far before today as
                // endDate lies after it: for NextWeek it begins 7 days ago and ends today.
                ComparePeriodStartDate = StartDate.Value.AddDays(StartDate.Value.Subtract(endDate).TotalDays);
                ComparePeriodEndDate = StartDate;
            }
        }

        /// <summary>
        /// Clears both caches and reads them back at once, so they are rebuilt with the current
        /// TimePeriod. The comparison array is built and counted only when Compare is set, and
        /// TimesMax takes the longer length: 7 main buckets and 8 comparison buckets give 8.
        /// </summary>
        private void UpdateTimes()
        {
            _times = null;
            _compareTimes = null;

            var totalTimes = 0;
            if (Times != null)
            {
                totalTimes = Times.Length;
            }
            if (Compare && CompareTimes != null && totalTimes < CompareTimes.Length)
            {
                totalTimes = CompareTimes.Length;
            }
            TimesMax = totalTimes;
        }

        private readonly SemaphoreSlim _resultSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Runs one calculation at a time: a caller that finds another calculation running waits
        /// asynchronously on the semaphore until the finally block releases it, so Clear and
        /// CalculateResultSets never overlap on the shared result sets. Returns without doing
        /// anything when GetResultEnabled is false.
        /// </summary>
        public async Task GetResult()
        {
            if (!GetResultEnabled())
                return;

            Loading = true;
            // Waits without blocking the calling thread, so a running calculation whose
            // continuation needs this thread can still finish and release the semaphore.
            await _resultSemaphore.WaitAsync();
            try
            {
                Clear();
                OnBeforeCalculate();
                // The calculation runs on a thread-pool thread. OnBeforeCalculate runs on the
                // calling thread, and OnAfterCalculate runs after the await on the captured
                // context when there is one.
                await Task.Run(() => CalculateResultSets());
                OnAfterCalculate();
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                // Releasing the semaphore lets one waiting caller start its calculation.
                _resultSemaphore.Release();
                Loading = false;
            }
        }

        /// <summary>
        /// Starts GetResult on a thread-pool thread, so the semaphore wait and both hooks run there
        /// instead of on the caller's context.
        /// </summary>
        public async Task GetResultAsync()
        {
            await Task.Run(async () => await GetResult());
        }

        /// <summary>
        /// Method called before <see cref="CalculateResultSets"/> within <see cref="GetResult"/> method immediately after <see cref="Clear"/> method.
        /// </summary>
        protected virtual void OnBeforeCalculate()
        {
            // Sizes each result set to the bucket count. GetResultEnabled has already required
            // both main dates, and both comparison dates when Compare is set, so reading Times and
            // CompareTimes here builds the arrays if the caches are empty.
            if (ResultSets != null)
            {
                foreach (var resultSet in ResultSets)
                {
                    resultSet.ResultCount = Times.Length;
                    if (Compare)
                    {
                        resultSet.ComparePeriodResultCount = CompareTimes.Length;
                    }
                }
            }
        }

        /// <summary>
        /// Method called after <see cref="CalculateResultSets"/> within <see cref="GetResult"/> method.
        /// </summary>
        protected virtual void OnAfterCalculate()
        {
        }

        protected abstract void CalculateResultSets();

        /// <summary>
        /// The main dates are always required, and the comparison dates only when Compare is set;
        /// Loading is not touched when this returns false.
        /// </summary>
        protected virtual bool GetResultEnabled()
        {
            if (StartDate == null || EndDate == null)
            {
                return false;
            }

            if (Compare)
            {
                if (ComparePeriodStartDate == null || ComparePeriodEndDate == null)
                {
                    return false;
                }
            }

            return true;
        }



        /// <summary>
        /// Formats axis values with the "C" currency format of the current culture.
        /// </summary>
        protected virtual Func<double, string> GetYFormatter()
        {
            return (value) => value.ToString("C");
        }

        /// <summary>
        /// The axis value is truncated to a bucket index. Main-range times are used first, and the
        /// comparison times are used for indexes past their end: with 7 main and 8 comparison
        /// buckets, 7.0 is labeled from CompareTimes[7]. A negative index or one past both arrays
        /// gives an empty string.
        /// </summary>
        protected virtual Func<double, string> GetXFormatter()
        {
            return (value) =>
            {
                int period = (int)value;
                if (Times != null && Times.Length > period && period >= 0)
                    return Times[period].ToString(DateFormat);
                else if (CompareTimes != null && CompareTimes.Length > period && period >= 0)
                    return CompareTimes[period].ToString(DateFormat);
                return string.Empty;
            };
        }

        /// <summary>
        /// One result set per available parameter, each taking the current
        /// AggregationSummaryEnabled value; an empty or null parameter list gives an empty
        /// collection.
        /// </summary>
        protected virtual ResultSetCollection LoadResultSetCollection()
        {
            var rsCollection = new ResultSetCollection();

            if (AvailableParameters != null)
            {
                foreach (var param in AvailableParameters)
                {
                    var resultSet = new ReportResultSet() { Parameter = param, AggregationEnabled = AggregationSummaryEnabled };
                    rsCollection.Add(resultSet);
                }
            }
            return rsCollection;
        }

        /// <summary>
        /// Runs inside GetResult's semaphore, before OnBeforeCalculate resets the counts, so
        /// earlier results are gone before the new ones are calculated.
        /// </summary>
        protected virtual void Clear()
        {
            if (ResultSets != null)
            {
                foreach (var resultSet in ResultSets)
                {
                    resultSet.Clear();
                }
            }
        }

        /// <summary>
        /// For presets, UpdateDateFilter first recomputes the dates from the current time, so a
        /// refresh moves Today and the Last ranges forward. For Special, or any preset SetDate does
        /// not handle, the range already set is recalculated as it stands.
        /// </summary>
        public async Task Refresh()
        {
            if (!await UpdateDateFilter())
            {
                await UpdateDateRange();
            }
        }

        /// <summary>
        /// Runs Refresh on a thread-pool thread; RefreshCommand uses this form.
        /// </summary>
        public async Task RefreshAsync()
        {
            await Task.Run(async () =>
           {
               await Refresh();
           });
        }


        #region Commands
        private ICommand _openReportDetailsCommand;
        public ICommand OpenReportDetailsCommand
        {
            get
            {
                if (_openReportDetailsCommand == null)
                {
                    // Loading stays true while the detail service is fetched, which by default
                    // gives null from GetDetailService, and is cleared in finally even when
                    // OpenPage throws.
                    _openReportDetailsCommand = new RelayCommand(async o =>
                    {
                        Loading = true;
                        try
                        {
                            Client.OpenPage(await GetDetailService());
                        }
                        catch (Exception ex)
                        {
                            throw;
                        }
                        finally
                        {
                            Loading = false;
                        }
                    });
                }
                return _openReportDetailsCommand;
            }
        }

        private ICommand _addFilterCommand;
        public ICommand AddFilterCommand
        {
            get
            {
                if (_addFilterCommand == null)
                {
                    _addFilterCommand = new RelayCommand(o =>
                    {
                        AddFilter();
                    });
                }
                return _addFilterCommand;
            }
        }

        private ICommand _removeFilterCommand;
        public ICommand RemoveFilterCommand
        {
            get
            {
                if (_removeFilterCommand == null)
                {
                    _removeFilterCommand = new RelayCommand(o =>
                    {
                        RemoveFilter();
                    });
                }
                return _removeFilterCommand;
            }
        }

        private ICommand _refreshCommand;
        public ICommand RefreshCommand
        {
            get
            {
                if (_refreshCommand == null)
                {
                    // Awaits RefreshAsync inside an async lambda, so Refresh runs on the thread
                    // pool rather than on the thread that invoked the command.
                    _refreshCommand = new RelayCommand(async o =>
                    {
                        await RefreshAsync();
                    });
                }
                return _refreshCommand;
            }
        }

        #endregion

        protected virtual void AddFilter() { }

        protected virtual void RemoveFilter() { }

        /// <summary>
        /// Returns a completed task holding null unless a derived class supplies a detail report.
        /// </summary>
        protected virtual Task<BaseReportService> GetDetailService()
        {
            return Task.FromResult((BaseReportService)null);
        }
        /// <summary>
        /// Always false while Summary is true, whatever was stored. The setter still stores the
        /// value and calls OnCalculateDetailsChanged, even when Summary hides the change.
        /// </summary>
        protected bool CalculateDetails
        {
            get
            {
                return !Summary && _calculateDetails;
            }
            set
            {
                _calculateDetails = value;
                OnCalculateDetailsChanged();
            }
        }
        /// <summary>
        /// Empty hook that the CalculateDetails setter calls on every assignment, whether or not
        /// the value changed.
        /// </summary>
        public virtual void OnCalculateDetailsChanged()
        {
        }
    }
}
