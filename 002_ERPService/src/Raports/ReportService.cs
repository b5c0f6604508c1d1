/*
 * Holds the summary versions of five reports for the home page. Each report is taken from
 * Client.GetService on its first read, marked as a summary and given a preset date range. Today is
 * used for sales and order checks, the last week for stock and credit-debit, and the next month
 * for expiration dates. Refresh reloads them one after another.
 */
using ERP.Service.Framework;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ERP.Service.Raports
{
    /// <summary>
    /// The home page: summaries of the reports. Each report's details command opens its full
    /// report as a page.
    /// </summary>
    public class ReportService : ServiceBase
    {
        private GeneralSalesReportService _salesReport;
        private GeneralStockReportService _stockReport;
        private CreditDebitReportService _creditDebitReport;
        private ExpirationDateReportService _expirationDateReport;
        private CheckOrderReportService _checkOrderReport;
        private ICommand _refreshCommand;

        public GeneralSalesReportService SalesReport => GetSummaryReport(ref _salesReport, ReportDateTimeFilter.Today);

        public GeneralStockReportService StockReport => GetSummaryReport(ref _stockReport, ReportDateTimeFilter.LastWeek);

        public CreditDebitReportService CreditDebitReport => GetSummaryReport(ref _creditDebitReport, ReportDateTimeFilter.LastWeek);

        public ExpirationDateReportService ExpirationDateReport => GetSummaryReport(ref _expirationDateReport, ReportDateTimeFilter.NextMonth);

        public CheckOrderReportService CheckOrderReport => GetSummaryReport(ref _checkOrderReport, ReportDateTimeFilter.Today);

        private T GetSummaryReport<T>(ref T report, ReportDateTimeFilter dateTimeFilter) where T : BaseReportService
        {
            if (report == null)
            {
                // The preset is applied only when the report is created, so a range changed later
                // on the same instance is not reset by reading the property again.
                report = Client.GetService<T>();
                report.Summary = true;
                report.DateTimeFilter = dateTimeFilter;
            }
            return report;
        }

        public ICommand RefreshCommand
        {
            get
            {
                if (_refreshCommand == null)
                {
                    _refreshCommand = new RelayCommand(async o =>
                    {
                        // Task.Run starts the refresh on a pool thread instead of the thread that
                        // ran the command.
                        await Task.Run(async () => await Refresh());
                    });
                }
                return _refreshCommand;
            }
        }

        /// <summary>
        /// Reloads every summary for its preset dates.
        /// </summary>
        public async Task Refresh()
        {
            // Each report finishes before the next starts. Reading a property that was never shown
            // also creates that report here.
            await SalesReport.Refresh();
            await StockReport.Refresh();
            await CreditDebitReport.Refresh();
            await ExpirationDateReport.Refresh();
            await CheckOrderReport.Refresh();
        }
    }
}
