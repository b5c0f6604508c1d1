using System.Windows.Controls;

namespace ERP.UI.Framework.Printing
{
    /// <summary>
    /// The package slip of a sales order: customer and lines; the container sets its title,
    /// footer, font sizes and width.
    /// </summary>
    public partial class OrderPackageTemplate : UserControl
    {
        public OrderPackageTemplate()
        {
            InitializeComponent();
        }

        public double TitleFontSize
        {
            get { return txtTitle.FontSize; }
            set { txtTitle.FontSize = value; }
        }

        public double ItemsFontSize
        {
            get { return itemsList.FontSize; }
            set { itemsList.FontSize = value; }
        }
    }
}
