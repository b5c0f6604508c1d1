using System.Collections.Generic;

using ERP.Service.Framework.Attributes;
using ERP.Model.Framework;
using ERP.Model.Stock;

namespace ERP.Service.Stock
{
    /// <summary>
    /// Fiziki sayım ile alakalı işlemlerin yapıldığı servis
    /// </summary>
    public class InventoryCheckCollectionService : ERP.Service.Framework.CollectionServiceBase<InventoryCheck, InventoryCheckService>
    {
        /// <summary>
        /// Silinebilir mi?
        /// </summary>
        public override bool CanBeDeletedItem { get { return base.CanBeDeletedItem && SelectedItem.Status == InventoryCheckStatus.Yeni; } }

        /// <summary>
        /// Fiziki sayım için sabit durumlar
        /// </summary>
        public List<InventoryCheckStatus> CheckStatuses { get { return DataSource.InventoryCheckStatuses; } }

        /// <summary>
        /// Fiziki sayım için sabit sayım tipleri
        /// </summary>
        public List<InventoryCheckType> CheckTypes { get { return DataSource.InventoryCheckTypes; } }

    }
}
