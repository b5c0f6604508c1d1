/*
 * Decides whether a service action is granted. It reads the AuthenticationAttribute instances on a
 * service type and on one named member, and checks them against the AccountService of the client's
 * configuration. The type-level attributes must all pass first; only then is the member's
 * attribute checked.
 */
using ERP.Service.Configuration;
using ERP.Service.Framework;
using ERP.Service.Framework.Attributes;
using System;
using System.Linq;
using System.Reflection;

namespace ERP.Service.Authentication
{
    /// <summary>
    /// Grants a service or one of its members by its Authentication and Permission attributes,
    /// against the product and the modules of the licence account.
    /// </summary>
    public class AuthenticationManager
    {
        public AuthenticationManager(ClientManagerBase client)
        {
            Client = client;
        }

        public ClientManagerBase Client { get; }

        public bool ActionAllowed(Type serviceType, string memberName)
        {
            AccountService account = Client.ConfigurationService.AccountService;
            // Attributes on the type and its base types are read because inherit is true, and all
            // of them must pass. A type with none passes, since All on an empty sequence is true.
            if (!serviceType.GetCustomAttributes<AuthenticationAttribute>(true).All(a => Allowed(a, account)))
            {
                return false;
            }
            // Only the first public member with this name is looked at, so among overloads just
            // one member's attribute decides.
            MemberInfo member = serviceType.GetMember(memberName).FirstOrDefault();
            if (member == null)
            {
                // A name with no member is granted once the type checks have passed.
                return true;
            }
            // The attribute of the nearest override counts.
            AuthenticationAttribute permission = member.GetCustomAttribute<AuthenticationAttribute>(true);
            return permission == null || Allowed(permission, account);
        }

        /// <summary>
        /// Every condition the attribute sets must hold. A disabled PermissionAttribute fails at
        /// once. For example, [Permission(Modul = "SalesCardOperation")] has no packages, so it
        /// passes only if the account's Modules contain "SalesCardOperation".
        /// </summary>
        private static bool Allowed(AuthenticationAttribute attribute, AccountService account)
        {
            if (attribute is PermissionAttribute && ((PermissionAttribute)attribute).Disabled)
            {
                return false;
            }
            if (!string.IsNullOrEmpty(attribute.AvailablePackages) && !attribute.Available(account.ProductCode))
            {
                return false;
            }
            return string.IsNullOrEmpty(attribute.Modul) || account.Modules.Contains(attribute.Modul);
        }
    }
}
