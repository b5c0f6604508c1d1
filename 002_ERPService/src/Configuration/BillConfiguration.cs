namespace ERP.Service.Configuration
{
    /// <summary>
    /// Settings of the printed bills: the information bill and the package slip. Widths and
    /// margins are in centimetres, font sizes in WPF units.
    /// </summary>
    public class BillConfiguration
    {
        public string BillTitle { get; set; }

        public string BillFooter { get; set; }

        public decimal InfoBillWidth { get; set; } = 8;

        public decimal InfoBillMargin { get; set; }

        public decimal PackageBillWidth { get; set; } = 8;

        public double PackageTitleFontSize { get; set; } = 16;

        public double PackageItemsFontSize { get; set; } = 12;

        /// <summary>
        /// Offers printing the package slip on the sales screen.
        /// </summary>
        public bool PackageInfoEnabled { get; set; }
    }
}
