namespace ERP.Service.Framework
{
    public enum PrintingType
    {
        // Orders print as Billing and the screens pick the bill template by InfomationBill: one value.
        Billing,
        InfomationBill = Billing,
        OrderPackage
    }
}
