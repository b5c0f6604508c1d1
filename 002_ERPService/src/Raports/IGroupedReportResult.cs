namespace ERP.Service.Raports
{
    /// <summary>
    /// One grouping of a report's detail rows (by category, by product ...).
    /// </summary>
    public interface IGroupedReportResult<T>
    {
        string Name { get; set; }

        void Clear();

        /// <summary>
        /// The stored row with the Id of the given one; the given one is stored when there is none.
        /// </summary>
        T GetResult(T result);
    }

    /// <summary>
    /// A report filter: only the data of FilterItem's group in GroupedReportResult is counted.
    /// </summary>
    public class ReportFilterContext<T>
    {
        public string Name { get; set; }

        public T FilterItem { get; set; }

        public IGroupedReportResult<T> GroupedReportResult { get; set; }
    }
}
