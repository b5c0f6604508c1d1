/*
 * Feeds a weight reading to the sales screen through a pseudo-terminal set up with libc calls. A
 * product sold by weight is put on an order, the configuration points the scale port at the
 * terminal's slave path, and the test writes one line to the master side. It then polls until the
 * window's SerialPortAmount is set, applies that amount to the selected line and checks the amount
 * and totals.
 */
using ERP.Model.Catalog;
using ERP.Service.Sales;
using ERP.Tests.Service;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

namespace ERP.Tests.Sales
{
    public class ScaleTests : ServiceTestBase
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);

        [DllImport("libc")]
        private static extern int grantpt(int fd);

        [DllImport("libc")]
        private static extern int unlockpt(int fd);

        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);

        [DllImport("libc")]
        private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc")]
        private static extern int close(int fd);

        /// <summary>
        /// A pseudo-terminal stands in for the scale: the sales screen reads its slave side as the
        /// serial port, and the test writes the scale's line to its master side.
        /// </summary>
        [Fact]
        public void TheScalesLineOnTheSerialPortBecomesTheLinesAmount()
        {
            int master = posix_openpt(2 | 0x100); // O_RDWR | O_NOCTTY
            // grantpt and unlockpt must both succeed before the slave side can be opened as the
            // port.
            Assert.True(master >= 0 && grantpt(master) == 0 && unlockpt(master) == 0);
            try
            {
                GiveAccount("BD_K");
                // IsInteger is left unset here, and the line later takes the fractional 1.25.
                var tomato = new Product { Name = "Domates", SalesPrice = 20, QuantityType = new QuantityType { UpdateQuantity = true, DefaultValue = 1 }, Price = new Price { TaxType = new TaxType { Rate = 1 } } };
                DataSource.Products.Add(tomato);
                DataSource.SaveChanges();
                var configuration = Client.ConfigurationService.SalesOrderConfiguration;
                configuration.ScalesSerialPortIntegration = true;
                // ptsname returns the device path of the slave side.
                configuration.ScalesSerialPort = Marshal.PtrToStringAnsi(ptsname(master));

                GetService<SalesService>().OrderCollection.AddItemCommand.Execute(null);
                var pos = (SalesOrderService)Client.OpenedWindows.Last();
                pos.EmptyOrderItem.Product = tomato;
                pos.SelectedOrderItem = pos.OrderItems.First();

                byte[] line = Encoding.ASCII.GetBytes("???1.250kg\n");
                write(master, line, (IntPtr)line.Length);
                // Polls for up to 100 × 50 ms = 5 s for the reading to arrive.
                for (int i = 0; i < 100 && pos.SerialPortAmount == 0; i++)
                {
                    Thread.Sleep(50);
                }
                Assert.Equal(1.250m, pos.SerialPortAmount);
                // 1.250 at a SalesPrice of 20 gives 25.
                Assert.Equal(25, pos.SerialPortTotalPrice);
                pos.SetSerialPortAmountCommand.Execute(null);
                Assert.Equal(1.25m, pos.SelectedOrderItem.Amount);
                Assert.Equal(25, pos.TotalPrice);
                pos.CloseCommand.Execute(null);
                Thread.Sleep(600);
            }
            finally
            {
                close(master);
            }
        }
    }
}
