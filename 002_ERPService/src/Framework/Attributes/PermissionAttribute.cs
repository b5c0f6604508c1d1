/*
 * Adds a permission type and a Disabled flag to the authentication rules.
 */
using ERP.Model.Authentication;
using System;

namespace ERP.Service.Framework.Attributes
{
    public class PermissionAttribute : AuthenticationAttribute
    {                    
        public PermissionType Type { get; set; }
        public bool Disabled { get; set; }
    }
}
