using PRISAREN.Client.Framework.Attributes;
using System.Collections.Generic;

namespace ERP.Model.Purchasing
{
    /// <summary>
    /// A supplier firm with its contacts.
    /// </summary>
    public class Firm
    {
        [PKProperty]
        public int Id { get; set; }
        public string Name { get; set; }
        public List<FirmContact> Contacts { get; set; }
    }
}
