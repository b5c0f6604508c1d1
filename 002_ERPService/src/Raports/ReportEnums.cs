namespace ERP.Service.Raports
{
    /// <summary>
    /// A figure a report calculates; each result set holds one.
    /// </summary>
    public enum ReportParameter
    {
        Giro,
        Profit,
        ProfitRate,
        SalesOrderItems,
        SalesOrderItemsAmount,
        SalesOrders,
        Cost,
        Discount,
        Income,
        Expense,
        StockPrice,
        StockAmount,
        PotentialGiro,
        StockPricePeriod
    }

    /// <summary>
    /// Size of one time bucket of a report.
    /// </summary>
    public enum ReportTimePeriod
    {
        Hour,
        Day,
        Week,
        Month,
        Year
    }

    /// <summary>
    /// Date range presets of the reports and of the date range control. The control names some of
    /// the same ranges otherwise; a name that means the same range is an alias of one value.
    /// </summary>
    public enum ReportDateTimeFilter
    {
        Today,
        Yestarday,
        Yesterday = Yestarday,
        LastWeek,
        Last7Days = LastWeek,
        LastTwoWeek,
        Last14Days = LastTwoWeek,
        LastMonth,
        Last30Days = LastMonth,
        LastQuarter,
        Last3Months = LastQuarter,
        LastYear,
        Last12Months = LastYear,
        NextWeek,
        NextTwoWeek,
        NextMonth,
        NextQuarter,
        NextYear,
        // A range picked by hand: the dates are kept as they are.
        Special,
        SelectedDates = Special,
        // Choices for the comparison period of the date range control.
        PreviousActualInterval,
        ThisCurrentLastYear
    }
}
