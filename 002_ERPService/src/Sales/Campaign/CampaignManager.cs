/*
 * Selects the sales campaigns that can be offered at the current server time for the order held by
 * a SalesOrderService. A database filter first keeps only active campaigns whose start and end
 * dates enclose today. Each result is then checked in memory against its customer requirement and
 * any date-time conditions. The data source is fetched lazily from DataSourceFactory and reused.
 */
using ERP.Model.Sales.Campaign;
using ERP.Service.Framework;
using PRISAREN.Client.Cache;
using System;
using System.Collections.Generic;

namespace ERP.Service.Sales.Campaign
{
    public class CampaignManager
    {
        private ERPDataSource _dataSource;

        public CampaignManager(ClientManagerBase client)
        {
            Client = client;
        }

        public ClientManagerBase Client { get; }

        /// <summary>
        /// Read from the factory instance on first access and kept for later calls.
        /// </summary>
        public ERPDataSource DataSource
        {
            get
            {
                if (_dataSource == null)
                {
                    _dataSource = DataSourceFactory.GetInstance().DataSource;
                }
                return _dataSource;
            }
        }

        public List<SalesCampaign> GetAvailableCampaigns(SalesOrderService salesOrderService)
        {
            DateTime now = Client.ServerNow;

            FilterContext campaignFilter = new FilterContext();

            // Start date is inclusive: a campaign starting today is offered.
            campaignFilter.AddFilter(new DateTimeFilter
            {
                FieldName = "StartDate",
                Value = now.Date,
                FilterType = FilterType.LessAndEqual
            });

            // Both date filters compare with now.Date, which is midnight of today, so a campaign
            // ending today still passes. At 14:30 on day D the value is D 00:00, and an EndDate of
            // D satisfies greater-or-equal.
            campaignFilter.AddFilter(new DateTimeFilter
            {
                FieldName = "EndDate",
                Value = now.Date,
                FilterType = FilterType.GreaterAndEqual
            });

            campaignFilter.AddFilter(new BoolFilter
            {
                FieldName = "IsActive",
                Value = true,
                FilterType = FilterType.Equal
            });

            DataList<SalesCampaign> campaigns = DataSource.SalesCampaigns.GetItems(campaignFilter);

            List<SalesCampaign> availableCampaigns = new List<SalesCampaign>();

            foreach (SalesCampaign campaign in campaigns)
            {
                // A campaign that needs a customer is skipped while the current order has none.
                // Campaigns without that requirement pass regardless of the order.
                if (
                    (!campaign.CustomerRequired || 
                    (campaign.CustomerRequired && salesOrderService.CurrentItem.Customer != null)))
                {
                    // A campaign with no conditions is offered as is. With conditions, at least
                    // one of them must accept now on both its date period and its time, otherwise
                    // continue drops the campaign.
                    if (campaign.DateTimeConditions != null &&
                        campaign.DateTimeConditions.Count > 0)
                    {
                        bool available = false;
                        foreach (DateTimeCondition condition in campaign.DateTimeConditions)
                        {
                            if (condition.DatePeriodAvailable(now) &&
                                condition.TimeAvailable(now))
                            {
                                available = true;
                                break;
                            }
                        }
                        if (!available)
                        {
                            continue;
                        }
                    }
                    availableCampaigns.Add(campaign);
                }
            }

            return availableCampaigns;
        }
    }
}
