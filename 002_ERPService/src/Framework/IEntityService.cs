using System;

namespace ERP.Service.Framework
{
    /// <summary>
    /// A service that edits one entity, as a picker opens it to add a new record.
    /// </summary>
    public interface IEntityService : IServiceBase
    {
        ClientManagerBase Client { get; set; }

        Action OnAfterSaveMethod { get; set; }

        object FormReturnObject { get; set; }

        void CreateNewItem();
    }
}
