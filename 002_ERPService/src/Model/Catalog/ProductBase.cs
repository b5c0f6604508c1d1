using PRISAREN.Client.Framework.Attributes;

namespace ERP.Model.Catalog
{
    /// <summary>
    /// Identity and category of a product; campaign matching reads these through a cast.
    /// </summary>
    public class ProductBase
    {
        [PKProperty]
        public int Id { get; set; }
        public int CategoryId { get; set; }
    }
}
