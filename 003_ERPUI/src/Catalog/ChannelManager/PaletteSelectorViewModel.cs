/*
 * Holds a fixed set of named colour swatches for the palette page. It also provides one command
 * that puts the chosen brush into the application resources under PrimaryBrush. Each instance
 * builds its own brushes when it is constructed, and nothing here keeps track of which swatch was
 * applied.
 */
using ERP.Service.Framework;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ERP.UI.Catalog.ChannelManager
{
    /// <summary>
    /// The colours the shell can take; applying one replaces the PrimaryBrush resource that the
    /// shell draws with.
    /// </summary>
    public class PaletteSelectorViewModel
    {
        private ICommand _applyPrimaryCommand;

        public PaletteSelectorViewModel()
        {
            // The key is the display name and the value is the brush to apply. The order of this
            // list is the order in which the swatches are offered.
            Swatches = new List<KeyValuePair<string, SolidColorBrush>>
            {
                new KeyValuePair<string, SolidColorBrush>("Çivit", new SolidColorBrush(Color.FromRgb(0x3F, 0x51, 0xB5))),
                new KeyValuePair<string, SolidColorBrush>("Mavi", new SolidColorBrush(Color.FromRgb(0x21, 0x96, 0xF3))),
                new KeyValuePair<string, SolidColorBrush>("Camgöbeği", new SolidColorBrush(Color.FromRgb(0x00, 0x96, 0x88))),
                new KeyValuePair<string, SolidColorBrush>("Yeşil", new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50))),
                new KeyValuePair<string, SolidColorBrush>("Turuncu", new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00))),
                new KeyValuePair<string, SolidColorBrush>("Kırmızı", new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36))),
                new KeyValuePair<string, SolidColorBrush>("Gri", new SolidColorBrush(Color.FromRgb(0x60, 0x7D, 0x8B)))
            };
        }

        /// <summary>
        /// Getter-only, so the list reference stays fixed after construction, although its entries
        /// can still be changed.
        /// </summary>
        public List<KeyValuePair<string, SolidColorBrush>> Swatches { get; }

        public ICommand ApplyPrimaryCommand
        {
            get
            {
                if (_applyPrimaryCommand == null)
                {
                    _applyPrimaryCommand = new RelayCommand(p =>
                    {
                        // The command parameter is stored exactly as passed, with no type check.
                        // Controls that use PrimaryBrush through DynamicResource update at once;
                        // StaticResource lookups keep the old brush.
                        Application.Current.Resources["PrimaryBrush"] = p;
                    });
                }
                return _applyPrimaryCommand;
            }
        }
    }
}
