/*
 * Pairs a DayOfWeek value with a name string for display.
 */
using System;

namespace ERP.Service.Sales.Campaign
{
    public class DatePeriodDayModel
    {
        public DayOfWeek Value { get; set; }
        public string Name { get; set; }
    }
}
