/*
 * Builds a forward-looking report of stock items that expire on or before the report's end date.
 * LoadDataLists fetches the items. CalculateResultSets sorts each item into a time period, adding
 * its value (price times amount) and its amount, and records a detail row for it. Both series are
 * then turned into running totals. The result sets are sized to the length of Times in
 * OnBeforeCalculate, and CalculateResultSets indexes into them, so the sizing must come first.
 */
using ERP.Model.Catalog;
using ERP.Model.Common;
using ERP.Model.Stock;
using PRISAREN.Client.Cache;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ERP.Service.Raports
{
  public class ExpirationDateReportService : BaseReportService
  {
    #region Fields
    /// <summary>
    /// Rebuilt from scratch on each calculation and stays null until the first one.
    /// </summary>
    private List<StockInfoRaportDetail> _expirationDetailItems;
    #endregion
    #region Properties
    public List<StockInfoRaportDetail> ExpirationDetailItems
    {
      get { return _expirationDetailItems; }
    }
    #region Grafikonok
    protected Func<double, string> _yAmountFormatter;
    public Func<double, string> YAmountFormatter
    {
      get
      {
        if (_yAmountFormatter== null)
        {
          // Formats with the "N" numeric format of the current culture, so values get group
          // separators and two decimals.
          _yAmountFormatter = delegate (double value) { return value.ToString("N"); };
        }
        return _yAmountFormatter;
      }
    }
    #endregion
    private ReportResultSet _priceResult;
    public ReportResultSet PriceResult
    {
      get
      {
        if (_priceResult == null)
        {
          // Created on first use, so Clear and the sizing step can run before anything else
          // touches it.
          _priceResult = new ReportResultSet() { Parameter = ReportParameter.StockPrice };
        }
        return _priceResult;
      }
    }
    private ReportResultSet _amountResult;
    public ReportResultSet AmountResult
    {
      get
      {
        if (_amountResult == null)
        {
          _amountResult = new ReportResultSet() { Parameter = ReportParameter.StockAmount };
        }
        return _amountResult;
      }
    }
    #endregion
    /// <summary>
    /// Only the presets in DateTimeFilters let the base compute the dates. The start is always
    /// reset to today's date, so the range runs from today to the end date.
    /// </summary>
    protected override bool SetDate()
    {
      // A Next preset sets the end date; otherwise the chosen end date is kept
      if (DateTimeFilters.Contains(DateTimeFilter))
      {
        base.SetDate();
      }
      // Nem számítható, így a mai naptól indulunk
      this.StartDate = Client.LocalNow.Date;
      return true;
    }
    protected override void Clear()
    {
      AmountResult.Clear();
      PriceResult.Clear();
    }
    /// <summary>
    /// Filled by LoadDataLists and read by CalculateResultSets, so the load has to happen first.
    /// </summary>
    DataList<StockItem> items;
    protected override async Task LoadDataLists()
    {
      FilterContext fc = new FilterContext();
      // The source is asked only for items expiring on or before EndDate.
      DateTimeFilter dateTimeFilter = new DateTimeFilter()
      {
        FieldName = nameof(StockItem.ExpirationDate),
        FilterType = FilterType.LessAndEqual,
        Value = this.EndDate
      };
      fc.AddFilter(dateTimeFilter);
      items = await DataSource.StockItems.GetItemsAsync(fc);
    }
    protected override void OnBeforeCalculate()
    {
      base.OnBeforeCalculate();
      // Az eredményhalmazok létrehozása
      PriceResult.ResultCount = Times.Length;
      AmountResult.ResultCount = Times.Length;

    }
    protected override void CalculateResultSets()
    {
      this._expirationDetailItems = new List<StockInfoRaportDetail>();
      foreach (StockItem item in items)
      {
        if (item.ExpirationDate != null)
        {
          // Items are checked against EndDate again, as well as for a missing date, before they
          // are counted.
          if (item.ExpirationDate <= EndDate)
          {
            var index = GetTimePeriodIndex(item.ExpirationDate.Value, Times);
            PriceResult.AddResult(index, item.Price* item.Amount, 0);
            AmountResult.AddResult(index, item.Amount, 0);
            // The remaining days count from the current local time and are cut toward zero. An
            // expiry 3.7 days ahead gives 3, and an expiry already past gives a negative number.
            ExpirationDetailItems.Add(new StockInfoRaportDetail()
            {
              Stock= item,
              ProductName = item.Product.Name,
              Price = item.Price,
              ExpirationDate = item.ExpirationDate,
              Amount = item.Amount,
              ExpirationRemainingDay = item.ExpirationDate == null ? 0 : (int)item.ExpirationDate.Value.Subtract(Client.LocalNow).TotalDays
            });
          }
        }
      }
      // Értékek összegzése

      for (int i = 1; i < Times.Length; i++)
      {
        // Running sum: period totals [2, 5, 1] become [2, 7, 8], so each period shows everything
        // that expires up to its end.
        PriceResult.Result[i] += PriceResult.Result[i - 1];
        AmountResult.Result[i] += AmountResult.Result[i - 1];
      }
    }
    protected override void OnAfterCalculate()
    {
      base.OnAfterCalculate();
      this.OnPropertyChanged(nameof(PriceResult));
      this.OnPropertyChanged(nameof(AmountResult));
      // Raised after the data has changed so that bound views refresh all three collections.
      this.OnPropertyChanged(nameof(ExpirationDetailItems));
    }
    protected override List<ReportDateTimeFilter> GetDateTimeFilters()
    {
      // Only forward presets are offered, which matches a report that starts today.
      return new List<ReportDateTimeFilter>() { ReportDateTimeFilter.NextWeek, ReportDateTimeFilter.NextTwoWeek, ReportDateTimeFilter.NextMonth, ReportDateTimeFilter.NextQuarter, ReportDateTimeFilter.NextYear };
    }
    protected override Task<BaseReportService> GetDetailService()
    {
      // The detail rows are held here, so the service acts as its own detail service.
      return Task.FromResult<BaseReportService>(this);
    }
  }
}
