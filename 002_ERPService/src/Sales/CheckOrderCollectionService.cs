/*
 * Lists check orders read-only: delete, add and edit are each turned off twice, by a disabled
 * Permission attribute and by returning false, and access needs the BD_D package.
 */
namespace ERP.Service.Sales
{
    using ERP.Model.Framework;
    using ERP.Model.Sales;
    using ERP.Service.Framework;
    using ERP.Service.Framework.Attributes;
    using PRISAREN.Client.Cache;
    using System.Collections.Generic;

    [Authentication(AvailablePackages = "BD_D")]
    public class CheckOrderCollectionService : CollectionServiceBase<CheckOrder, CheckOrderService>
    {
        #region Overrides
        [Permission(Disabled = true)]
        public override bool CanBeDeletedItem { get { return false; } }
        [Permission(Disabled = true)]
        public override bool CanBeAddNewItem { get { return false; } }
        [Permission(Disabled = true)]
        public override bool CanBeEditItem { get { return false; } }
        #endregion
        #region Properties

        /// <summary>
        /// Passes through the status list held by DataSource, unchanged.
        /// </summary>
        public List<OrderStatus> OrderStatuses
        {
            get { return DataSource.OrderStatuses; }
        }

        #endregion
    }
}
