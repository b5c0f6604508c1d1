namespace ERP.Model.Authentication
{
    /// <summary>
    /// What a [Permission] on a service member guards.
    /// </summary>
    public enum PermissionType
    {
        Action,
        Property,
        Enabled,
        Full,
        Read
    }
}
