using System;

namespace ERP.Service.Framework
{
    /// <summary>
    /// A service that a screen can show; Id keys its open window or dialog.
    /// </summary>
    public interface IServiceBase
    {
        Guid Id { get; }
    }
}
