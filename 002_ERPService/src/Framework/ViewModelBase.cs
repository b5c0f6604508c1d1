namespace ERP.Service.Framework
{
    /// <summary>
    /// Base for view models that are not services.
    /// </summary>
    public abstract class ViewModelBase : ModelBase
    {
    }
}
