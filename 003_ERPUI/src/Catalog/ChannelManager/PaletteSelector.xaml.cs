using System.Windows.Controls;

namespace ERP.UI.Catalog.ChannelManager
{
    /// <summary>
    /// The palette page, bound to the container's PaletteSelectorViewModel.
    /// </summary>
    public partial class PaletteSelector : UserControl
    {
        public PaletteSelector()
        {
            InitializeComponent();
        }
    }
}
