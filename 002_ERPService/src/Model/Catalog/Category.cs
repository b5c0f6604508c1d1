using PRISAREN.Client.Framework.Attributes;

namespace ERP.Model.Catalog
{
    /// <summary>
    /// A product category. Codes are hierarchical: a sub category's code starts with its parent's.
    /// </summary>
    public class Category
    {
        [PKProperty]
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
