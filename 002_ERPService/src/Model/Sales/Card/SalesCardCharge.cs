using PRISAREN.Client.Framework.Attributes;

namespace ERP.Model.Sales.Card
{
    /// <summary>
    /// A charge (top-up) of a sales card, kept in its own set.
    /// </summary>
    public class SalesCardCharge
    {
        [PKProperty]
        public int Id { get; set; }
    }
}
