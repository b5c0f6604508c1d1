using ERP.Model.Framework;
using System.Collections.Generic;

namespace ERP.Service.Configuration
{
    /// <summary>
    /// Settings of the sales screen (POS) and the check screen, with their defaults.
    /// </summary>
    public class SalesOrderConfigurationService
    {
        /// <summary>
        /// A completed order is followed by a new one.
        /// </summary>
        public bool AfterCompletedAddNewItem { get; set; } = true;

        /// <summary>
        /// A completed order is printed as a bill.
        /// </summary>
        public bool AfterCompletedPrint { get; set; }

        /// <summary>
        /// Reading a sales card completes the order when the card can pay it.
        /// </summary>
        public bool AfterSalesCardSelectedComplete { get; set; }

        /// <summary>
        /// Payment type of a new order; Cash when not set.
        /// </summary>
        public PaymentType? DefaultPaymentType { get; set; }

        /// <summary>
        /// Every payment type the sales screen knows, by its display name.
        /// </summary>
        public Dictionary<string, PaymentType> PaymentTypes { get; } = new Dictionary<string, PaymentType>
        {
            { "Nakit", PaymentType.Cash },
            { "Kredi Kartı", PaymentType.POS },
            { "Müşteri Kartı", PaymentType.Card },
            { "Veresiye", PaymentType.Account }
        };

        /// <summary>
        /// The payment types offered on the sales screen; all of PaymentTypes when empty.
        /// </summary>
        public List<PaymentType> SelectedpaymentTypes { get; } = new List<PaymentType>();

        /// <summary>
        /// Width of the favourite products panel, in percent of the window width.
        /// </summary>
        public double FavoritePanelMaxWidht { get; set; } = 40;

        public double FavoriteProductHeight { get; set; } = 100;

        public double FavoriteProductWidht { get; set; } = 120;

        /// <summary>
        /// A scale on a serial port sends the weight of the selected line.
        /// </summary>
        public bool ScalesSerialPortIntegration { get; set; }

        /// <summary>
        /// Port name of the scale, e.g. COM1 or /dev/ttyUSB0; the SerialPort default when empty.
        /// </summary>
        public string ScalesSerialPort { get; set; }
    }
}
