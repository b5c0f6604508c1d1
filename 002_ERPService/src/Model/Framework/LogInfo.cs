using PRISAREN.Client.Framework.Attributes;
using System;

namespace ERP.Model.Framework
{
    /// <summary>
    /// A logged message or exception; IssueId and SolutionVersion come back from the maintenance
    /// server once the exception is reported.
    /// </summary>
    public class LogInfo
    {
        [PKProperty]
        public int Id { get; set; }
        public DateTime Date { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
        public string FormattedStackTrace { get; set; }
        public bool IsException { get; set; }
        public int? IssueId { get; set; }
        public string SolutionVersion { get; set; }
    }
}
