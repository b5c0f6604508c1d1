using ERP.Model.Stock;
using System;

namespace ERP.Service.Raports
{
    /// <summary>
    /// One stock item in the stock and expiration date reports, with its values per time bucket.
    /// </summary>
    public class StockInfoRaportDetail
    {
        public StockItem Stock { get; set; }

        public string ProductName { get; set; }

        public decimal Price { get; set; }

        public decimal Amount { get; set; }

        public DateTime? ExpirationDate { get; set; }

        public int ExpirationRemainingDay { get; set; }

        public ShelfCell ShelfCell { get; set; }

        public StockValueInfo[] StockValues { get; set; }
    }

    /// <summary>
    /// The stock of one item at the end of one time bucket.
    /// </summary>
    public class StockValueInfo
    {
        private int _transactionId = -1;

        public decimal Price { get; set; }

        /// <summary>
        /// The stock level after the latest transaction given to SetAmount.
        /// </summary>
        public decimal Amount { get; private set; }

        public decimal StockValue
        {
            get { return Amount * Price; }
        }

        /// <summary>
        /// Amount times days the stock stayed, summed over the movements.
        /// </summary>
        public double AverageStockDurationByDay { get; set; }

        public double AverageStockPriceDurationByDay
        {
            get { return AverageStockDurationByDay * (double)Price; }
        }

        /// <summary>
        /// Keeps the level of the transaction with the highest id, the latest one.
        /// </summary>
        public void SetAmount(int transactionId, decimal amount)
        {
            lock (this)
            {
                if (transactionId > _transactionId)
                {
                    _transactionId = transactionId;
                    Amount = amount;
                }
            }
        }
    }

    /// <summary>
    /// Element of BaseReportService.ResultSetByParameterList, which nothing fills.
    /// </summary>
    public class ResultSetByParameter
    {
    }
}
