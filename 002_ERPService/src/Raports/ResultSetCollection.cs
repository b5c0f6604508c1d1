using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace ERP.Service.Raports
{
    /// <summary>
    /// The result sets of a report, one per parameter. Values for a parameter the report does not
    /// offer are dropped.
    /// </summary>
    public class ResultSetCollection : ObservableCollection<ReportResultSet>
    {
        public ReportResultSet GetResultSetByReportParameter(ReportParameter parameter)
        {
            return this.FirstOrDefault(r => r.Parameter == parameter);
        }

        public void AddResult(ReportParameter parameter, int index, decimal value)
        {
            var resultSet = GetResultSetByReportParameter(parameter);
            if (resultSet != null)
            {
                resultSet.AddResult(index, value);
            }
        }

        public void AddCompareResult(ReportParameter parameter, int index, decimal value)
        {
            var resultSet = GetResultSetByReportParameter(parameter);
            if (resultSet != null)
            {
                resultSet.AddCompareResult(index, value);
            }
        }

        /// <summary>
        /// Tells bound views that the values of the sets have changed.
        /// </summary>
        public void ItemsUpdated()
        {
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
