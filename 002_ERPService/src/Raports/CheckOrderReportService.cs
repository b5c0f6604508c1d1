/*
 * Totals the check orders of the chosen date range in two ways: by payment type, into a fixed set
 * of buckets, and by menu item, into a list that grows as new items appear. LoadDataLists fetches
 * the orders and Clear resets both result lists. CalculateResultSets feeds each order to
 * CheckOrderLoading, and OnAfterCalculate announces the new totals. The payment buckets and
 * _reportIndexByPaymentType are built together on the first read of ResultsByPayment, so that read
 * must happen before any payment is routed; Clear makes it.
 */
using ERP.Model.Framework;
using ERP.Model.Sales;
using ERP.Model.Catalog;
using ERP.Service.Framework;
using PRISAREN.Client;
using PRISAREN.Client.Cache;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ERP.Service.Raports
{
    public class CheckOrderReportService : BaseReportService
    {
        private List<ReportGroupByResult<PaymentType>> _resultsByPayment;
        public List<ReportGroupByResult<PaymentType>> ResultsByPayment
        {
            get
            {
                // Created once under a lock on this instance. The list is filled in a local and
                // assigned to the field last, after the index map has been built.
                if (_resultsByPayment == null)
                {
                    lock (this)
                    {
                        if (_resultsByPayment == null)
                        {
                            var resultsByPayment = new List<ReportGroupByResult<PaymentType>>();

                            // Each payment type maps to the position its bucket is about to take,
                            // read from Count just before the Add. With SalesCardOperation on, the
                            // positions are Cash 0, Card 1, ContactlessCard 2, OnTrust 3 and
                            // Undefined 4. With it off, ContactlessCard gets no entry, OnTrust
                            // becomes 2 and Undefined 3.
                            _reportIndexByPaymentType = new Dictionary<PaymentType, int>{
                                                            { PaymentType.Cash, resultsByPayment.Count },                                                            
                                                        };

                            resultsByPayment.Add(new ReportGroupByResult<PaymentType> { Parameter = ReportParameter.Giro, Name = "Nakit" });

                            _reportIndexByPaymentType[PaymentType.Card] = resultsByPayment.Count;

                            resultsByPayment.Add(new ReportGroupByResult<PaymentType> { Parameter = ReportParameter.Giro, Name = "Kredi Kartı" });

                            if (Client.DomainConfiguration.SalesCardOperation)
                            {
                                _reportIndexByPaymentType[PaymentType.ContactlessCard] = resultsByPayment.Count;

                                resultsByPayment.Add(new ReportGroupByResult<PaymentType> { Parameter = ReportParameter.Giro, Name = "Temassız Kart" });
                            }

                            _reportIndexByPaymentType[PaymentType.OnTrust] = resultsByPayment.Count;

                            resultsByPayment.Add(new ReportGroupByResult<PaymentType> { Parameter = ReportParameter.Giro, Name = "Veresiye" });

                            _reportIndexByPaymentType[PaymentType.Undefined] = resultsByPayment.Count;

                            // This bucket must stay last: CheckOrderLoading sends any payment
                            // whose type has no entry in the map to ResultsByPayment.Last().
                            resultsByPayment.Add(new ReportGroupByResult<PaymentType> { Parameter = ReportParameter.Giro, Name = "Diğer" });

                            _resultsByPayment = resultsByPayment;
                        }
                    }
                }
                return _resultsByPayment;
            }
        }

        private List<ReportGroupByResult<string>> _resultsBySales;
        public List<ReportGroupByResult<string>> ResultsBySales
        {
            get
            {
                if (_resultsBySales == null)
                {
                    lock (this)
                    {
                        if (_resultsBySales == null)
                        {
                            _resultsBySales = new List<ReportGroupByResult<string>>();
                        }
                    }
                }
                return _resultsBySales;
            }
        }

        private DataList<CheckOrder> _checkOrders;
        /// <summary>
        /// Maps a payment type to its index in ResultsByPayment. Only the ResultsByPayment getter
        /// fills it, and Clear does not empty it.
        /// </summary>
        private Dictionary<PaymentType, int> _reportIndexByPaymentType;
        /// <summary>
        /// Maps a menu item id to its index in ResultsBySales. It must be emptied whenever
        /// ResultsBySales is, or stored indices would point past the emptied list.
        /// </summary>
        private readonly Dictionary<int, int> _itemIndexs = new Dictionary<int, int>();

        protected override List<ReportDateTimeFilter> GetDateTimeFilters()
        {
            return new List<ReportDateTimeFilter> {
                ReportDateTimeFilter.Today,
                ReportDateTimeFilter.Yestarday,
                ReportDateTimeFilter.LastWeek,
                ReportDateTimeFilter.LastTwoWeek,
                ReportDateTimeFilter.LastMonth,
                ReportDateTimeFilter.LastQuarter,
                ReportDateTimeFilter.LastYear
            };
        }

        protected override async Task LoadDataLists()
        {
            // Both bounds are inclusive on the Date field, so an order stamped exactly at
            // StartDate or EndDate is counted.
            var filterContext = new FilterContext();

            var startDatefilter = new DateTimeFilter
            {
                FieldName = "Date",
                FilterType = FilterType.GreaterAndEqual,
                Value = StartDate
            };
            var endDatefilter = new DateTimeFilter
            {
                FieldName = "Date",
                FilterType = FilterType.LessAndEqual,
                Value = EndDate
            };
            filterContext.AddFilter(startDatefilter);
            filterContext.AddFilter(endDatefilter);

            _checkOrders = await DataSource.CheckOrders.GetItemsAsync(filterContext);
        }

        protected override void Clear()
        {
            // The payment buckets are reset in place rather than removed, which keeps their
            // positions valid for the index map. The per-item list and its index map are emptied
            // together, so numbering restarts at zero.
            ResultsByPayment.ForEach(i => i.Clear());
            ResultsBySales.Clear();
            _itemIndexs.Clear();
        }

        protected override void CalculateResultSets()
        {
            // Cancelled checks are left out.
            foreach (var item in _checkOrders.Where(o => o.Status != OrderStatus.Canceled))
            {
                CheckOrderLoading(item);
            }
        }

        /// <summary>
        /// Adds one order to the running totals. Example: if order A has menu item 7 at 10 and
        /// order B has item 7 at 15, that item's entry receives 10 and then 15. A Card payment of
        /// 40 goes to the Card bucket, while one of 5 by an unmapped type such as POS goes to the
        /// last bucket.
        /// </summary>
        public void CheckOrderLoading(CheckOrder item)
        {
            if (item.OrderItems != null)
            {
                // The map lives across orders until Clear, so each menu item gets one
                // ResultsBySales entry in total.
                Dictionary<int, int> itemIndexs = _itemIndexs;
                foreach (var checkOrderItem in item.OrderItems.Where(i => i.Status != OrderStatus.Canceled))
                {
                    int index;
                    if (!itemIndexs.TryGetValue(checkOrderItem.MenuItem.Id, out index))
                    {
                        index = ResultsBySales.Count;
                        itemIndexs.Add(checkOrderItem.MenuItem.Id, index);
                        ResultsBySales.Add(new ReportGroupByResult<string> { Parameter = ReportParameter.Giro, Name = checkOrderItem.MenuItem.Name });
                    }                    
                    ResultsBySales[index].AddResult(checkOrderItem.TotalPrice);
                }
            }

            if(item.Payments != null)
            {
                foreach (var payment in item.Payments)
                {
                    if(_reportIndexByPaymentType.ContainsKey(payment.PaymentType))
                    {
                        ResultsByPayment[_reportIndexByPaymentType[payment.PaymentType]].AddResult(payment.Amount);
                    }
                    else
                    {
                        ResultsByPayment.Last().AddResult(payment.Amount);
                    }
                }
            }
        }

        protected override void OnAfterCalculate()
        {
            // The lists keep their identity across recalculation, so these notifications are what
            // tell listeners that their contents changed.
            OnPropertyChanged("ResultsByPayment");
            OnPropertyChanged("ResultsBySales");
        }
    }
}
