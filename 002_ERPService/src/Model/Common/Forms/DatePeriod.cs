namespace ERP.Model.Common.Forms
{
    /// <summary>
    /// Date period of a campaign time rule. None (the default) means no period is chosen.
    /// </summary>
    public enum DatePeriod
    {
        None,
        /// <summary>
        /// The rule holds on the chosen days of the week.
        /// </summary>
        Weekly
    }
}
