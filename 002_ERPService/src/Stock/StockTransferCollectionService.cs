using System.Collections.Generic;

using ERP.Model.Stock;
using ERP.Model.Framework;
using ERP.Service.Framework.Attributes;
using ERP.Service.Stock;

namespace ERP.Service.Stock
{
    /// <summary>
    /// Stok (reyon/raf) transferi ile ilgili işlemlerin yapıldığı servis
    /// </summary>
    [Authentication(AvailablePackages = "BD_B,BD_K", Modul = "RayonManagement")]
    public class StockTransferCollectionService : ERP.Service.Framework.CollectionServiceBase<StockTransfer, StockTransferService>
    {
        /// <summary>
        /// Silinebilir mi?
        /// </summary>
        public override bool CanBeDeletedItem { get { return base.CanBeDeletedItem && SelectedItem.Status == StockTransferStatus.Hazırlanıyor; } }

        /// <summary>
        /// Stok transferi için sabit durumlar
        /// </summary>
        public List<StockTransferStatus> TransferStatuses { get { return DataSource.StockTransferStatuses; } }

    }
}
