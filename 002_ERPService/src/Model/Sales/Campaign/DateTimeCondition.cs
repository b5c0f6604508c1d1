using ERP.Model.Common.Forms;
using System;
using System.Collections.Generic;

namespace ERP.Model.Sales.Campaign
{
    /// <summary>
    /// When a campaign holds: on the days of its period (any day without a period) and all day or
    /// between StartTime and EndTime.
    /// </summary>
    public class DateTimeCondition
    {
        public bool FullDay { get; set; }
        public TimeSpan? StartTime { get; set; }
        public TimeSpan? EndTime { get; set; }
        public DatePeriod DatePeriod { get; set; }
        public List<DayOfWeek> Days { get; set; }

        public bool DatePeriodAvailable(DateTime date)
        {
            if (DatePeriod == DatePeriod.None)
            {
                return true;
            }
            return Days != null && Days.Contains(date.DayOfWeek);
        }

        /// <summary>
        /// Both ends are inclusive; a missing end does not limit.
        /// </summary>
        public bool TimeAvailable(DateTime date)
        {
            if (FullDay)
            {
                return true;
            }
            var time = date.TimeOfDay;
            return (!StartTime.HasValue || StartTime.Value <= time) && (!EndTime.HasValue || time <= EndTime.Value);
        }
    }
}
