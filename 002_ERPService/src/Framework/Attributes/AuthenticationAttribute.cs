/*
 * Holds package and trial-usage rules. Available accepts any package when AvailablePackages is
 * null or empty; otherwise the package name must match an entry of the comma-split list exactly,
 * so "A, B" rejects "B".
 */
using System;
using System.Linq;

namespace ERP.Service.Framework.Attributes
{
    public class AuthenticationAttribute : Attribute
    {
        public bool TrialUsage { get; set; } = true;

        public string AvailablePackages { get; set; }
        public string Modul { get; set; }

        public bool Available(string packageName)
        {
            return string.IsNullOrEmpty(AvailablePackages) || AvailablePackages.Split(',').Contains(packageName);
        }
    }
}
