/*
 * Data model of a customer, with a display name built from name and surname.
 */
using Newtonsoft.Json;
using PRISAREN.Client.Framework.Attributes;

namespace ERP.Model.Sales
{
    /// <summary>
    /// A customer. Deactive customers are left out of searches.
    /// </summary>
    public class Customer
    {
        [PKProperty]
        public int Id { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }
        public bool Deactive { get; set; }

        [JsonIgnore]
        public string FullName
        {
            // Trim drops the joining space when a part is empty. For example, Name "Anna" with a
            // null Surname gives "Anna" rather than "Anna ".
            get { return $"{Name} {Surname}".Trim(); }
        }
    }
}
