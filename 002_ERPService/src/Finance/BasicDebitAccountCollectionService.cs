/*
 * Lists basic debit accounts and lets the selected one be deleted only while it is unpaid; also
 * provides the firm list for lookups.
 */
using ERP.Model.Finance;
using ERP.Model.Purchasing;
using ERP.Service.Framework;
using ERP.Service.Framework.Attributes;
using PRISAREN.Client.Cache;

namespace ERP.Service.Finance
{
    public class BasicDebitAccountCollectionService : CollectionServiceBase<BasicDebitAccount, BasicDebitAccountService>
    {
        [Permission(Disabled =true)]
        public override bool CanBeDeletedItem { get { return SelectedItem != null && !SelectedItem.Paid; } }
        /// <summary>
        /// Loaded on first read; later reads return the same list without reloading it.
        /// </summary>
        private DataList<Firm> _firms;
        public DataList<Firm> Firms { get
            {
                return _firms ?? (_firms = DataSource.Firms.GetItems());
            } }
    }
}
