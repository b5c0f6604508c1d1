namespace ERP.Model.Purchasing
{
    /// <summary>
    /// A contact of a firm.
    /// </summary>
    public class FirmContact
    {
        public string Phone { get; set; }
    }
}
