using PRISAREN.Client.Framework.Attributes;

namespace ERP.Model.Sales
{
    /// <summary>
    /// A section of the restaurant with its number of tables.
    /// </summary>
    public class DomainSection
    {
        [PKProperty]
        public int Id { get; set; }
        public string Name { get; set; }
        public int TableCount { get; set; }
    }
}
