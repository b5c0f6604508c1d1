using System;
using System.Collections.Generic;

namespace ERP.Service.Raports
{
    public interface IReportGroupByResult
    {
        ReportParameter Parameter { get; set; }

        string Name { get; set; }

        decimal Result { get; }
    }

    /// <summary>
    /// The sum of one parameter for one group (a payment type, a campaign, a menu item).
    /// </summary>
    public class ReportGroupByResult<T> : IReportGroupByResult
    {
        private decimal _result;

        public ReportParameter Parameter { get; set; }

        public string Name { get; set; }

        public T Value { get; set; }

        public decimal Result
        {
            get { return _result; }
        }

        /// <summary>
        /// Results this one is derived from, for CalculateFunction.
        /// </summary>
        public List<IReportGroupByResult> RelatedResults { get; set; }

        public Func<List<IReportGroupByResult>, decimal> CalculateFunction { get; set; }

        public void AddResult(decimal value)
        {
            lock (this)
            {
                _result += value;
            }
        }

        public void Clear()
        {
            _result = 0;
        }
    }
}
