using ERP.Service.Framework;

namespace ERP.Service.Authentication
{
    /// <summary>
    /// The service of the user dialog. The screens' containers map it to its view; nothing in the
    /// services opens it or uses a member of it yet.
    /// </summary>
    public class UserService : ServiceBase
    {
    }
}
