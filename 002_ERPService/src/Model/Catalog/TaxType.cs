namespace ERP.Model.Catalog
{
    /// <summary>
    /// A tax with its rate in percent.
    /// </summary>
    public class TaxType
    {
        public int Rate { get; set; }
    }
}
