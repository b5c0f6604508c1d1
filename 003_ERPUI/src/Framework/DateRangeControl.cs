/*
 * Implements a WPF date-range picker: a drop-down of preset report periods plus a popup calendar
 * where a user picks a custom range and, in detailed mode, a second comparison range. The control
 * keeps two layers of dates. Working DateTime values (StartDateTime, EndDateTime and their Compare
 * counterparts) are edited by the popup and raise PropertyChanged. Nullable committed dependency
 * properties receive those values only when SubmitCommand copies them. Presets fill the working
 * dates through SetDate, calendar clicks arrive through CalendarSelectedDate, and SelectDateRanges
 * redraws the calendar under a shared guard flag; members that touch Calendar rely on
 * OnApplyTemplate having assigned it.
 */
using ERP.Service.Framework;
using ERP.Service.Raports;
using ERP.UI.Framework.Converters;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace ERP.UI.Framework
{
    /// <summary>
    /// The two calendar parts are alternatives: OnApplyTemplate takes one or the other depending on
    /// IsDetailedDateRange at that moment.
    /// </summary>
    [TemplatePart(Name = CalendarRange, Type = typeof(Calendar))]
    [TemplatePart(Name = CalendarDetailRange, Type = typeof(Calendar))]
    [TemplatePart(Name = PartPopup, Type = typeof(Popup))]
    [TemplatePart(Name = PartSelector, Type = typeof(Selector))]
    [TemplatePart(Name = PartToggleButton, Type = typeof(ToggleButton))]
    [TemplatePart(Name = PartStartDateTime, Type = typeof(TextBox))]
    [TemplatePart(Name = PartEndDateTime, Type = typeof(TextBox))]
    [TemplatePart(Name = PartCompareStartDateTime, Type = typeof(TextBox))]
    [TemplatePart(Name = PartCompareEndDateTime, Type = typeof(TextBox))]
    public class DateRangeControl : Control, INotifyPropertyChanged
    {
        public const string CalendarRange = "Calendar_Range";
        public const string CalendarDetailRange = "Calendar_DetailRange";

        public const string PartPopup = "PART_Popup";
        public const string PartSelector = "PART_Selector";
        public const string PartToggleButton = "PART_ToggleButton";
        /// <summary>
        /// The text-box part names use a different casing from the PART_ names; Textbox_GotFocus
        /// compares each box's Name against these exact strings, so the template's names must match
        /// character for character.
        /// </summary>
        public const string PartStartDateTime = "Part_StartDateTime";
        public const string PartEndDateTime = "Part_EndDateTime";
        public const string PartCompareStartDateTime = "Part_CompareStartDateTime";
        public const string PartCompareEndDateTime = "Part_CompareEndDateTime";

        public static readonly DependencyProperty DisplayMemberProperty =
            DependencyProperty.Register("DisplayMember", typeof(string), typeof(DateRangeControl),
                new FrameworkPropertyMetadata(string.Empty));

        /// <summary>
        /// SubmitCommand, CancelCommand and a click on a preset item set this to false to close the
        /// drop-down.
        /// </summary>
        public static readonly DependencyProperty IsDropDownOpenProperty =
            DependencyProperty.Register(nameof(IsDropDownOpen), typeof(bool), typeof(DateRangeControl),
                new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Starts as null; the change callback OnSelectedItemChanged recomputes the working dates
        /// whenever a non-null preset is assigned.
        /// </summary>
        public static readonly DependencyProperty SelectedFilterTypeProperty =
            DependencyProperty.Register(nameof(SelectedFilterType), typeof(ReportDateTimeFilter?), typeof(DateRangeControl),
                new FrameworkPropertyMetadata(OnSelectedItemChanged));


        /// <summary>
        /// Committed dates, written within this class only by SubmitCommand; the popup edits the
        /// separate working fields, so bindings see a new range only on submit.
        /// </summary>
        public static readonly DependencyProperty StartDateProperty =
               DependencyProperty.Register(nameof(StartDate), typeof(DateTime?), typeof(DateRangeControl),
                   new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty EndDateProperty =
         DependencyProperty.Register(nameof(EndDate), typeof(DateTime?), typeof(DateRangeControl),
             new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty CompareStartDateProperty =
              DependencyProperty.Register(nameof(CompareStartDate), typeof(DateTime?), typeof(DateRangeControl),
                  new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty CompareEndDateProperty =
                  DependencyProperty.Register(nameof(CompareEndDate), typeof(DateTime?), typeof(DateRangeControl),
                       new FrameworkPropertyMetadata(null));



        public static readonly DependencyProperty MaxPopUpHeightProperty =
           DependencyProperty.Register("MaxPopUpHeight", typeof(int), typeof(DateRangeControl),
               new FrameworkPropertyMetadata(600));

        /// <summary>
        /// Popup width, 400 device-independent units unless set.
        /// </summary>
        public static readonly DependencyProperty PopupWidhtProperty =
     DependencyProperty.Register(nameof(PopupWidht), typeof(double), typeof(DateRangeControl),
         new FrameworkPropertyMetadata(400.0));

        public int MaxPopupHeight
        {
            get => (int)GetValue(MaxPopUpHeightProperty);
            set => SetValue(MaxPopUpHeightProperty, value);
        }


        public static readonly DependencyProperty WatermarkProperty =
            DependencyProperty.Register(nameof(Watermark), typeof(string), typeof(DateRangeControl),
                new FrameworkPropertyMetadata(string.Empty));

        /// <summary>
        /// Preset list; DetailedFilterTypes builds its own extended copy from it once.
        /// </summary>
        public static readonly DependencyProperty FilterTypesProperty =
            DependencyProperty.Register(nameof(FilterTypes), typeof(List<ReportDateTimeFilter>), typeof(DateRangeControl),
                new FrameworkPropertyMetadata(null));

        /// <summary>
        /// True when a comparison range has been committed; SubmitCommand sets it from Compare in
        /// detailed mode and Popup_Opened uses it to restore the committed comparison dates.
        /// </summary>
        public static readonly DependencyProperty CompareDateRangeProperty =
     DependencyProperty.Register(nameof(CompareDateRange), typeof(bool), typeof(DateRangeControl),
         new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Detailed mode edits four endpoints routed by text-box focus; simple mode alternates
        /// start and end on successive calendar clicks. The value also decides which calendar part
        /// OnApplyTemplate picks.
        /// </summary>
        public static readonly DependencyProperty IsDetailedDateRangeProperty =
DependencyProperty.Register(nameof(IsDetailedDateRange), typeof(bool), typeof(DateRangeControl),
   new FrameworkPropertyMetadata(false));

        static DateRangeControl()
        {
            // Points WPF to the default style keyed by this type, which supplies the template
            // holding the named parts.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DateRangeControl), new FrameworkPropertyMetadata(typeof(DateRangeControl)));
        }

        bool _specialRange = false;

        /// <summary>
        /// Setting true switches DateRangeFirstDate on, which redraws the working range and arms
        /// the next calendar click as the start; setting false only stores the value.
        /// SelectedDescription shows explicit dates instead of the preset text while this is true.
        /// </summary>
        public bool SpecialRange
        {
            get { return _specialRange; }

            set 
            {
                _specialRange = value;
                if(_specialRange)
                {
                    DateRangeFirstDate = true;
                 
                }
                OnPropertyChanged("SpecialRange");
            }
        }


        /// <summary>
        /// Whether a comparison range is being edited in the popup, separate from the committed
        /// CompareDateRange.
        /// </summary>
        bool _compare = false;

        /// <summary>
        /// Every assignment recomputes the comparison range from the current working range. Turning
        /// it on redraws the calendar inside SetCompareDatetimes; turning it off calls
        /// SelectDateRanges here so only the main range stays selected.
        /// </summary>
        public bool Compare
        {
            get { return _compare; }

            set
            {
                _compare = value;

                SetCompareDatetimes();

                if (!Compare)
                {
                    SelectDateRanges();
                }
                

                OnPropertyChanged(nameof(Compare));
            }
        }



        ReportDateTimeFilter _compareSelectedFilterType;

        /// <summary>
        /// The new rule only recomputes dates while Compare is on; otherwise it is stored for the
        /// next recomputation.
        /// </summary>
        public ReportDateTimeFilter CompareSelectedFilterType
        {
            get { return _compareSelectedFilterType; }

            set
            {
                _compareSelectedFilterType = value;


                SetCompareDatetimes();

              


                OnPropertyChanged("CompareSelectedFilterType");
            }
        }



        ReportDateTimeFilter _filterType;

        /// <summary>
        /// SetDate runs first so the comparison range is derived from the new main dates.
        /// SelectedDates and the two comparison rules leave the working dates unchanged.
        /// </summary>
        public ReportDateTimeFilter FilterType
        {
            get { return _filterType; }

            set
            {
                _filterType = value;


                SetDate(FilterType);
                SetCompareDatetimes();

                if (!Compare)
                {
                    SelectDateRanges();
                }

                OnPropertyChanged("FilterType");
            }
        }


        /// <summary>
        /// Does nothing while Compare is off. ThisCurrentLastYear shifts both ends back one year;
        /// any other rule yields an interval of equal length that ends where the main range starts.
        /// </summary>
        void SetCompareDatetimes()
        {
            if (Compare)
            {
                if (CompareSelectedFilterType == ReportDateTimeFilter.ThisCurrentLastYear)
                {
                    // AddYears keeps the day and month, clamping 29 February to the 28th.
                    CompareStartDateTime = StartDateTime.AddYears(-1);
                    CompareEndDateTime = EndDateTime.AddYears(-1);
                }
                else
                {
                    CompareEndDateTime = StartDateTime;
                    // Example: start on the 10th and end on the 17th give a compare end on the
                    // 10th, then (10 − 17) = −7 days gives a compare start on the 3rd.
                    CompareStartDateTime = CompareEndDateTime.AddDays((StartDateTime - EndDateTime).TotalDays);
                }
                SelectDateRanges();
            }
        }

        bool _dateRangeFirstDate = false;

        /// <summary>
        /// In simple mode, true means the next calendar click sets the start and false means it
        /// sets the end. Each assignment first redraws the main range with the guard raised, then
        /// moves the view to the start or end month.
        /// </summary>
        public bool DateRangeFirstDate
        {
            get
            {
                return _dateRangeFirstDate;
            }

            set
            {

                try
                {
                    dateRangeUpdating = true;
                    Calendar.SelectedDates.Clear();
                    Calendar.SelectedDates.AddRange(StartDateTime, EndDateTime);

                }
                finally
                {
                    dateRangeUpdating = false;
                }


                _dateRangeFirstDate = value;
                if (_dateRangeFirstDate)
                {
                    Calendar.DisplayDate = StartDateTime;
                }
                else
                {
                    Calendar.DisplayDate = EndDateTime;
                }
            }
        }

        /// <summary>
        /// Guard shared by SelectDateRanges and DateRangeFirstDate: while true,
        /// CalendarSelectedDate stores incoming values but does not act on them. It is reset in
        /// finally blocks so an exception cannot leave later clicks ignored.
        /// </summary>
        bool dateRangeUpdating = false;

        /// <summary>
        /// Rebuilds the calendar's multi-date selection from the working dates: always the main
        /// range, plus the comparison range when Compare is on.
        /// </summary>
        public void SelectDateRanges()
        {
            try
            {
                dateRangeUpdating = true;

                // The single selected date is first set to the endpoint opposite the focused box,
                // e.g. the end date while the start box has focus; compare boxes are checked first
                // if several flags are set.
                if (CompareStartDateTimeIsFocused)
                {
                    Calendar.SelectedDate = CompareEndDateTime;
                }
                else if (CompareEndDateTimeIsFocused)
                {
                    Calendar.SelectedDate = CompareStartDateTime;
                }
                else if (StartDateTimeIsFocused)
                {
                    Calendar.SelectedDate = EndDateTime;
                }
                else if (EndDateTimeIsFocused)
                {
                    Calendar.SelectedDate = StartDateTime;
                }


                // Cleared first because AddRange adds to the existing selection and earlier ranges
                // would otherwise remain highlighted.
                Calendar.SelectedDates.Clear();
                Calendar.SelectedDates.AddRange(StartDateTime, EndDateTime);

                if (Compare)
                {
                    Calendar.SelectedDates.AddRange(CompareStartDateTime, CompareEndDateTime);
                }

              

            }
            finally
            {
                dateRangeUpdating = false;
            }
        }


        DateTime? _calendarSelectedDate;

        /// <summary>
        /// Entry point for dates clicked on the calendar. Null values, and values arriving while
        /// dateRangeUpdating is set, are stored but trigger nothing.
        /// </summary>
        public DateTime? CalendarSelectedDate
        {
            get
            {
                return _calendarSelectedDate;
            }

            set
            {
                
                _calendarSelectedDate = value;
                if (_calendarSelectedDate.HasValue && !dateRangeUpdating)
                {
                    // The clicked date fills the endpoint whose box has focus, then focus moves
                    // on. Start goes to end; end goes to compare start when Compare is on,
                    // otherwise back to start. Compare start goes to compare end, and compare end
                    // goes back to start. The calendar is redrawn afterwards.
                    if (IsDetailedDateRange)
                    {
                        if (StartDateTimeIsFocused)
                        {
                            StartDateTime = _calendarSelectedDate.Value;
                            EndDateTimeIsFocused = true;
                            StartDateTimeIsFocused = false;
                        }
                        else if (EndDateTimeIsFocused)
                        {
                            EndDateTime = _calendarSelectedDate.Value;
                            EndDateTimeIsFocused = false;
                            if(Compare)
                            {
                                CompareStartDateTimeIsFocused = true;
                            }
                            else
                            {
                                StartDateTimeIsFocused = true;
                            }

                          
                        }
                        else if (CompareStartDateTimeIsFocused)
                        {
                            CompareStartDateTime = _calendarSelectedDate.Value;
                            CompareEndDateTimeIsFocused = true;
                            CompareStartDateTimeIsFocused = false;
                        }
                        else if (CompareEndDateTimeIsFocused)
                        {
                            CompareEndDateTime = _calendarSelectedDate.Value;
                            StartDateTimeIsFocused = true;
                            CompareEndDateTimeIsFocused = false;
                        }
                        
                        SelectDateRanges();
                    }
                    else
                    {
                        // Simple mode alternates: a click while DateRangeFirstDate is true becomes
                        // the start and arms the end, and the next click becomes the end and
                        // re-arms the start. Clicking the date already held changes nothing and
                        // keeps the same endpoint armed.
                        if (DateRangeFirstDate)
                        {
                            if (StartDateTime != _calendarSelectedDate.Value)
                            {
                                StartDateTime = _calendarSelectedDate.Value;
                                DateRangeFirstDate = false;
                            }
                        }
                        else
                        {
                            if (EndDateTime != _calendarSelectedDate.Value)
                            {
                                // An end earlier than the start is replaced by the committed
                                // EndDate, or by the working end while nothing is committed yet.
                                if (StartDateTime > _calendarSelectedDate.Value)
                                {
                                    // Example: working start on the 12th, committed EndDate on the
                                    // 20th, click on the 5th: the end becomes the 20th.
                                    _calendarSelectedDate = EndDate ?? EndDateTime;
                                }

                                EndDateTime = _calendarSelectedDate.Value;

                                DateRangeFirstDate = true;
                            }
                        }
                    }

                }
            }
        }

      

        /// <summary>
        /// Working range as two day.month.year strings (two-digit day and month, four-digit year)
        /// joined by " - "; StartDateTime and EndDateTime raise PropertyChanged for it.
        /// </summary>
        public string Description
        {
            get
            {
                return $"{StartDateTime.ToString("dd.MM.yyyy")} - {EndDateTime.ToString("dd.MM.yyyy")}";
            }
        }

        /// <summary>
        /// Same format for the working comparison range; the two compare setters notify it.
        /// </summary>
        public string CompareDescription
        {
            get
            {
                return $"{CompareStartDateTime.ToString("dd.MM.yyyy")} - {CompareEndDateTime.ToString("dd.MM.yyyy")}";
            }
        }

        /// <summary>
        /// Explicit dates are shown when a custom range is in play; otherwise the text is whatever
        /// EnumToDescription.ConvertEnum returns for the committed SelectedFilterType.
        /// </summary>
        public string SelectedDescription
        {
            get
            {
                if(SpecialRange || IsDetailedDateRange)
                {
                    return Description;
                }

                return EnumToDescription.ConvertEnum(SelectedFilterType);

            }
        }

        /// <summary>
        /// Reads the working comparison dates rather than the committed CompareStartDate and
        /// CompareEndDate; right after SubmitCommand the two agree.
        /// </summary>
        public string SelectedCompareDescription
        {
            get
            {
                if (CompareDateRange && IsDetailedDateRange)
                {
                    return CompareDescription;
                }

                return null;
            }
        }


        /// <summary>
        /// Working start edited by the popup. Setting it notifies Description but not
        /// SelectedDescription, which only SetDate and SubmitCommand refresh.
        /// </summary>
        DateTime _startDateTime;
        public DateTime StartDateTime
        {
            get
            {
                return _startDateTime;
            }

            set
            {
                _startDateTime = value;
                OnPropertyChanged(nameof(StartDateTime));
                OnPropertyChanged("Description");
                
            }
        }


        DateTime _endDateTime;
        /// <summary>
        /// EndDate property
        /// Inform property change Description
        /// </summary>
        public DateTime EndDateTime
        {
            get
            {
                return _endDateTime;
            }

            set
            {

                _endDateTime = value;
                OnPropertyChanged(nameof(EndDateTime));
                OnPropertyChanged("Description");

            }
        }

        /// <summary>
        /// Popup_Opened writes the backing field directly to restore committed values without
        /// running this setter.
        /// </summary>
        DateTime _compareStartDateTime;
        public DateTime CompareStartDateTime
        {
            get
            {
                return _compareStartDateTime;
            }

            set
            {
                _compareStartDateTime = value;
                OnPropertyChanged(nameof(CompareStartDateTime));
                OnPropertyChanged("CompareDescription");

            }
        }


        DateTime _compareEndDateTime;
        public DateTime CompareEndDateTime
        {
            get
            {
                return _compareEndDateTime;
            }

            set
            {
                _compareEndDateTime = value;
                OnPropertyChanged(nameof(CompareEndDateTime));
                OnPropertyChanged("CompareDescription");

            }
        }




        bool _startDateTimeIsFocused;
        /// <summary>
        /// A helper property to switch between StartDate and EndDate focus
        /// </summary>
        public bool StartDateTimeIsFocused
        {
            get
            {
                return _startDateTimeIsFocused;
            }

            set
            {

                _startDateTimeIsFocused = value;

                // Gaining focus caps the calendar at the working end so later dates are not
                // offered as a start. Losing focus leaves the limits for the next focused box to
                // replace.
                if (_startDateTimeIsFocused)
                {
                    Calendar.DisplayDateStart = null;
                    Calendar.DisplayDateEnd = EndDateTime;
                }

                OnPropertyChanged(nameof(StartDateTimeIsFocused));
            }
        }

       

        bool _endDateTimeIsFocused;
        public bool EndDateTimeIsFocused
        {
            get
            {
                return _endDateTimeIsFocused;
            }

            set
            {

                _endDateTimeIsFocused = value;
                // Mirror of the start flag: the calendar begins at the working start so earlier
                // dates are not offered as an end.
                if (_endDateTimeIsFocused)
                {
                    Calendar.DisplayDateEnd = null;
                    Calendar.DisplayDateStart = StartDateTime;
                }
                OnPropertyChanged(nameof(EndDateTimeIsFocused));
            }
        }

        bool _compareStartDateTimeIsFocused;
        /// <summary>
        /// A helper property to switch between CompareStartDate and CompareEndDate focus
        /// </summary>
        public bool CompareStartDateTimeIsFocused
        {
            get
            {
                return _compareStartDateTimeIsFocused;
            }

            set
            {

                _compareStartDateTimeIsFocused = value;

                // Same limiting for the comparison pair: caps the calendar at the comparison end.
                if (_compareStartDateTimeIsFocused)
                {
                    Calendar.DisplayDateStart = null;
                    Calendar.DisplayDateEnd = CompareEndDateTime;
                }

                OnPropertyChanged(nameof(CompareStartDateTimeIsFocused));
            }
        }



        bool _compareEndDateTimeIsFocused;
        public bool CompareEndDateTimeIsFocused
        {
            get
            {
                return _compareEndDateTimeIsFocused;
            }

            set
            {

                _compareEndDateTimeIsFocused = value;
                // Starts the calendar at the comparison start so an earlier comparison end is not
                // offered.
                if (_compareEndDateTimeIsFocused)
                {
                    Calendar.DisplayDateEnd = null;
                    Calendar.DisplayDateStart = CompareStartDateTime;
                }
                OnPropertyChanged(nameof(CompareEndDateTimeIsFocused));
            }
        }

        public DateTime? StartDate
        {
            get { return (DateTime?)GetValue(StartDateProperty); }
            set
            {
                SetValue(StartDateProperty, value);
            }
        }


        public DateTime? EndDate
        {
            get { return (DateTime?)GetValue(EndDateProperty); }
            set
            {
                SetValue(EndDateProperty, value);
            }
        }


        public DateTime? CompareStartDate
        {
            get { return (DateTime?)GetValue(CompareStartDateProperty); }
            set
            {
                SetValue(CompareStartDateProperty, value);
            }
        }

        public DateTime? CompareEndDate
        {
            get { return (DateTime?)GetValue(CompareEndDateProperty); }
            set
            {
                SetValue(CompareEndDateProperty, value);
            }
        }

        public bool CompareDateRange
        {
            get { return (bool)GetValue(CompareDateRangeProperty); }
            set
            {
                SetValue(CompareDateRangeProperty, value);
            }
        }


        public bool IsDetailedDateRange
        {
            get { return (bool)GetValue(IsDetailedDateRangeProperty); }
            set
            {
                SetValue(IsDetailedDateRangeProperty, value);
            }
        }

        public double PopupWidht
        {
            get { return (double)GetValue(PopupWidhtProperty); }
            set
            {
                SetValue(PopupWidhtProperty, value);
            }
        }


        public bool IsDropDownOpen
        {
            get { return (bool)GetValue(IsDropDownOpenProperty); }
            set
            {
                SetValue(IsDropDownOpenProperty, value);
            }
        }
       

        #region CONTROL PARTS
        /// <summary>
        /// Set to the same ListBox in OnApplyTemplate; its PreviewMouseDown handler applies a
        /// clicked preset.
        /// </summary>
        public Selector ItemsSelector { get; set; }

        public ListBox ListBox { get; set; }




        /// <summary>
        /// The detailed or the simple calendar part, chosen when the template is applied and null
        /// before that; read by the focus setters, DateRangeFirstDate and SelectDateRanges.
        /// </summary>
        public Calendar Calendar { get; set; }


        public ToggleButton PopupToggleButton { get; set; }

        public TextBox StartTimeTextBox { get; set; }

        public TextBox EndTimeTextBox { get; set; }

        public TextBox CompareStartTimeTextBox { get; set; }

        public TextBox CompareEndTimeTextBox { get; set; }

        public Popup Popup { get; set; }
        #endregion

        public ReportDateTimeFilter? SelectedFilterType
        {
            get { return (ReportDateTimeFilter?)GetValue(SelectedFilterTypeProperty); }
            set { SetValue(SelectedFilterTypeProperty, value); }
        }

        public List<ReportDateTimeFilter> FilterTypes
        {
            get { return (List<ReportDateTimeFilter>)GetValue(FilterTypesProperty); }
            set { SetValue(FilterTypesProperty, value); }
        }


        List<ReportDateTimeFilter> _detailedFilterTypes = null;
        /// <summary>
        /// Built on the first read while FilterTypes is set: a copy with SelectedDates appended.
        /// Later changes to FilterTypes are not reflected; while FilterTypes is null the getter
        /// returns null and retries on the next read.
        /// </summary>
        public List<ReportDateTimeFilter> DetailedFilterTypes
        {
            get {
                if(_detailedFilterTypes == null && FilterTypes != null)
                {
                    _detailedFilterTypes = new List<ReportDateTimeFilter>(FilterTypes);
                    _detailedFilterTypes.Add(ReportDateTimeFilter.SelectedDates);
                }

                return _detailedFilterTypes;
            }
        }

        List<ReportDateTimeFilter> _compareFilterTypes = null;
        /// <summary>
        /// Fixed pair of comparison rules, created on the first read and reused.
        /// </summary>
        public List<ReportDateTimeFilter> CompareFilterTypes
        {
            get
            {
                if (_compareFilterTypes == null)
                {
                    _compareFilterTypes = new List<ReportDateTimeFilter>();
                    _compareFilterTypes.Add(ReportDateTimeFilter.PreviousActualInterval);
                    _compareFilterTypes.Add(ReportDateTimeFilter.ThisCurrentLastYear);
                }

                return _compareFilterTypes;
            }
        }

        public string Watermark
        {
            get { return (string)GetValue(WatermarkProperty); }
            set { SetValue(WatermarkProperty, value); }
        }


        ICommand _submitCommand;
        /// <summary>
        /// Commits the working values. SelectedFilterType becomes SelectedDates first; its callback
        /// runs SetDate, which keeps the dates for that value and only raises description
        /// notifications. In detailed mode CompareDateRange mirrors Compare, and compare dates are
        /// copied only when Compare is on, so earlier committed compare dates stay untouched
        /// otherwise. StartDate and EndDate are written before SelectedDescription is raised, then
        /// the popup closes.
        /// </summary>
        public ICommand SubmitCommand
        {
            get
            {
                if (_submitCommand == null)
                {
                    _submitCommand = new RelayCommand(
                        p =>
                    {
                        SelectedFilterType = ReportDateTimeFilter.SelectedDates;

                        if (IsDetailedDateRange)
                        {
                            CompareDateRange = Compare;
                            if(Compare)
                            {
                                CompareStartDate = CompareStartDateTime;
                                CompareEndDate = CompareEndDateTime;

                                OnPropertyChanged("SelectedCompareDescription");
                            }
                        }

                        StartDate = StartDateTime;

                        EndDate = EndDateTime;
                        OnPropertyChanged("SelectedDescription");
                        IsDropDownOpen = false;

                    });
                }
                return _submitCommand;
            }
        }


        ICommand _cancelCommand;
        /// <summary>
        /// Closes the popup without copying anything to the committed properties. The working dates
        /// keep their edits; Popup_Opened resets only focus, SpecialRange and, when a comparison
        /// was committed, the comparison dates.
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    _cancelCommand = new RelayCommand(
                        p =>
                    {
                        IsDropDownOpen = false;
                    });
                }
                return _cancelCommand;
            }
        }





        #region METHODS

        #region Control

        /// <summary>
        /// Change callback of SelectedFilterType: a non-null preset recomputes the working dates,
        /// while clearing to null leaves them as they are.
        /// </summary>
        public static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var target = d as DateRangeControl;

            if (target != null)
            {
                if (e.NewValue != null)
                {
                    target.SetDate((ReportDateTimeFilter)e.NewValue);
                }
            }
        }

        //Method for setting StartDate and EndDate depending on the Enum
        bool SetDate(ReportDateTimeFilter filterType)
        {
            // Each end is midnight after the last included day, so a preset covers whole days up
            // to and including today, and Yesterday ends at today's midnight. Example: Last7Days
            // at any time on the 20th gives the 14th 00:00 to the 21st 00:00. Month and year
            // presets go back one calendar unit, then forward a day: on the 15th, Last30Days
            // starts on the 16th of the previous month.
            switch (filterType)
            {
                case ReportDateTimeFilter.Today:
                    StartDateTime = DateTime.Now.Date;
                    EndDateTime = DateTime.Now.AddDays(1).Date;
                    break;
                case ReportDateTimeFilter.Yesterday:
                    StartDateTime = DateTime.Now.AddDays(-1).Date;
                    EndDateTime = DateTime.Now.Date;
                    break;
                case ReportDateTimeFilter.Last7Days:
                    StartDateTime = DateTime.Now.AddDays(-6).Date;
                    EndDateTime = DateTime.Now.AddDays(1).Date;
                    break;
                case ReportDateTimeFilter.Last14Days:
                    StartDateTime = DateTime.Now.AddDays(-13).Date;
                    EndDateTime = DateTime.Now.AddDays(1).Date;
                    break;
                case ReportDateTimeFilter.Last30Days:
                    StartDateTime = DateTime.Now.AddMonths(-1).AddDays(1).Date;
                    EndDateTime = DateTime.Now.AddDays(1).Date;
                    break;
                case ReportDateTimeFilter.Last3Months:
                    StartDateTime = DateTime.Now.AddMonths(-3).AddDays(1).Date;
                    EndDateTime = DateTime.Now.AddDays(1).Date;
                    break;
                case ReportDateTimeFilter.Last12Months:
                    StartDateTime = DateTime.Now.AddYears(-1).AddDays(1).Date;
                    EndDateTime = DateTime.Now.AddDays(1).Date;
                    break;
                case ReportDateTimeFilter.SelectedDates:
                    break;
                // The two comparison rules and any other unlisted value return false without
                // touching dates or raising notifications; SelectedDates keeps the current dates
                // but still notifies.
                default:
                    return false;
            }

            OnPropertyChanged("Description");
            OnPropertyChanged("SelectedDescription");
            return true;

        }



        /// <summary>
        /// The four text boxes are required parts because they are subscribed without a null check;
        /// the popup and selector are optional, and the selector is picked up only if it is a
        /// ListBox. The calendar follows IsDetailedDateRange at this moment; a later change keeps
        /// the calendar already found.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            Popup = Template.FindName(PartPopup, this) as Popup;
            ListBox = Template.FindName(PartSelector, this) as ListBox;
            StartTimeTextBox = Template.FindName(PartStartDateTime, this) as TextBox;
            StartTimeTextBox.GotFocus += Textbox_GotFocus;

            EndTimeTextBox = Template.FindName(PartEndDateTime, this) as TextBox;
            EndTimeTextBox.GotFocus += Textbox_GotFocus;

            CompareEndTimeTextBox = Template.FindName(PartCompareEndDateTime, this) as TextBox;
            CompareEndTimeTextBox.GotFocus += Textbox_GotFocus;

            CompareStartTimeTextBox = Template.FindName(PartCompareStartDateTime, this) as TextBox;
            CompareStartTimeTextBox.GotFocus += Textbox_GotFocus;

            if (IsDetailedDateRange)
            {
                Calendar = Template.FindName(CalendarDetailRange, this) as Calendar;
            }
            else
            {
                Calendar = Template.FindName(CalendarRange, this) as Calendar;
            }

           
            if (Popup != null)
            {
                Popup.Opened += Popup_Opened;
            }

            this.ItemsSelector = ListBox;
            if (this.ItemsSelector != null)
            {
                this.ItemsSelector.PreviewMouseDown += ItemsSelector_PreviewMouseDown;
            }
        }

        /// <summary>
        /// All four flags are set from the focused box's Name, so at most one is true; only a
        /// setter receiving true changes the calendar limits.
        /// </summary>
        private void Textbox_GotFocus(object sender, RoutedEventArgs e)
        {
            FrameworkElement fr = (FrameworkElement)sender;

            StartDateTimeIsFocused = fr.Name == PartStartDateTime;
            EndDateTimeIsFocused = fr.Name == PartEndDateTime;

            CompareStartDateTimeIsFocused = fr.Name == PartCompareStartDateTime;
            CompareEndDateTimeIsFocused = fr.Name == PartCompareEndDateTime;
        }

        /// <summary>
        /// Prepares each popup session. Simple mode only clears SpecialRange. Detailed mode focuses
        /// the start box and sets FilterType to SelectedDates, which keeps the working dates,
        /// recomputes the comparison from them and redraws the calendar.
        /// </summary>
        private void Popup_Opened(object sender, EventArgs e)
        {
            SpecialRange = false;

            if (IsDetailedDateRange)
            {
                StartDateTimeIsFocused = true;
                EndDateTimeIsFocused = false;

                CompareStartDateTimeIsFocused = false;
                CompareEndDateTimeIsFocused = false;

                FilterType = ReportDateTimeFilter.SelectedDates;

                if (CompareDateRange)
                {
                    // Backing fields are written directly so the Compare setter cannot recompute
                    // the comparison from the main range and overwrite the committed dates. The
                    // notifications that setter would raise are sent by hand, and the calendar is
                    // then redrawn with both ranges.
                    _compare = true;
                    if (CompareEndDate.HasValue)
                    {
                        _compareEndDateTime = CompareEndDate.Value;
                    }
                    if (CompareStartDate.HasValue)
                    {
                        _compareStartDateTime = CompareStartDate.Value;
                    }
               

                    OnPropertyChanged("Compare");
                    OnPropertyChanged("CompareStartDateTime");
                    OnPropertyChanged("CompareEndDateTime");
                    OnPropertyChanged("CompareDescription");
                    SelectDateRanges();
                }
                else
                {
                    // With no committed comparison, the rule resets to PreviousActualInterval and
                    // comparison is switched off, which redraws only the main range.
                    CompareSelectedFilterType = ReportDateTimeFilter.PreviousActualInterval;
                    Compare = false;
                }
            }
        }

        /// <summary>
        /// Acts on mouse-down, before the ListBox's own handling. The clicked element's DataContext
        /// is taken as the item, and clicks whose DataContext is null or not in the list are
        /// ignored; otherwise the item is selected and the popup closes.
        /// </summary>
        private void ItemsSelector_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            object item = (e.OriginalSource as FrameworkElement)?.DataContext;
            if (item == null) return;
            if (!this.ItemsSelector.Items.Contains(item)) return;
            this.ItemsSelector.SelectedItem = item;

            IsDropDownOpen = false;
        }
        #endregion
        #region INotifyProperty
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised with no equality check, so every setter notifies even when the value is
        /// unchanged.
        /// </summary>
        public void OnPropertyChanged(string property)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged.Invoke(this, new PropertyChangedEventArgs(property));
        }
        #endregion

       


        #endregion
    }
}
