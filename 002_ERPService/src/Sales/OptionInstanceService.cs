/*
 * Drives the choice of options for one option title of an order line. It wraps the OptionInstance
 * in Item, builds an OptionItemViewModel with a computed price for each option of the title, and
 * marks which options start selected. Toggles go through SelectOptionCommand. It updates
 * SelectedItem for single choice or SelectedItems for multiple choice, clears the cached
 * Description, raises the validity notices and then calls the ValidChanged listener. TotalPrice,
 * Amount and IsValid are derived from that selection state, and ReadItem writes the choice back
 * into the instance. MenuItemPrice has to be set before the options are first loaded, because
 * multiplier prices are computed from it at that moment.
 */
using ERP.Model.Catalog;
using ERP.Model.Sales;
using ERP.Service.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Input;

namespace ERP.Service.Sales
{
    /// <summary>
    /// Opsiyonları entity ve datasources a bağlanması
    /// </summary>
    public class OptionInstanceService : ServiceBase
    {
        #region Properties
        /// <summary>
        /// The instance being edited. It holds the title and any earlier stored choice (Item or
        /// Items), which LoadSelection restores.
        /// </summary>
        OptionInstance _item;
        /// <summary>
        /// geçerlilik değiştiğinde çağrılır
        /// </summary>
        public Action<bool> ValidChanged
        {
            // The bool argument carries the existingItem flag passed to LoadOptions; after a
            // toggle through SelectOptionCommand it is false.
            get; set;
        }

        /// <summary>
        /// seçenekler için misal
        /// </summary>
        public OptionInstance Item
        {
            private get
            {
                return _item;
            }

            set
            {
                // Title and Options are read through Item, so their notices are raised here. This
                // setter does not rebuild the options list; LoadOptions builds it only while
                // _options is null.
                _item = value;
                OnPropertyChanged(nameof(Item));
                OnPropertyChanged(nameof(Title));
                OnPropertyChanged(nameof(Options));
            }
        }
        public OptionTitle Title
        {
            get
            {
                return Item?.Title;
            }
        }
        /// <summary>
        /// Ürünün fiyatını Item servis aktarıyor
        /// </summary>
        public decimal MenuItemPrice
        {
            // Base price of the product. CalculatePrice uses it only for multiplier titles, and
            // only while the options are being built.
            get;set;
        }
        /// <summary>
        /// seçenekin çeşitliliği
        /// </summary>
        public bool MultipleSelect
        {
            get
            {
                return Title.MultipleSelect;
            }
        }
        /// <summary>
        /// Seçenekin sırasına göre sabit ücrete eklenir
        /// </summary>
        public decimal TotalPrice
        {
            get
            {
                 if (InstanceSelected)
                {
                    // Additive titles charge the fixed price plus the selected prices. For
                    // example, FixPrice 5 with two selected options at 2 and 3 gives 10; with a
                    // single choice at 2 it gives 7. For multiplier titles the option price
                    // already includes FixPrice through CalculatePrice, so it is not added again.
                    if (!Title.PriceFactorIsMultiplier)
                    {
                        decimal price = Title.FixPrice;

                        if (MultipleSelect)
                        {
                            price += this.SelectedItems.Select(so => so.Price).Sum();
                        }
                        else
                        {
                            price += SelectedItem.Price;
                        }

                        return price;
                    }
                    else
                    {
                        // Multiplier titles take a single selected price even if MultipleSelect
                        // is set; with multiple selection the first selected one is used.
                        return (SelectedItem ?? SelectedItems.First()).Price;
                    }
                }
                else
                {
                    return 0M;
                }
            }
        }

        /// <summary>
        /// miktarı
        /// </summary>
        public decimal Amount
        {
            get
            {
                // Only amount titles report an amount, and it is taken from the single
                // SelectedItem's option.
                if (InstanceSelected && Title.IsAmount)
                {
                    return SelectedItem.Amount;
                }
                else
                {
                    return 0M;
                }
            }
        }

        /// <summary>
        /// miktar + fix fiyat
        /// </summary>
        public bool FixPriceAmountOption
        {
            get
            {
                // True when an amount title's selected option also carries a positive price, so
                // both a quantity and a charge apply.
                return Title?.IsAmount == true && SelectedItem != null && SelectedItem.Price > 0;
            }
        }

        /// <summary>
        /// geçerlik görünsün mü?
        /// </summary>
        public bool ShowDescription
        {
            get
            {
                // Mirrors IsValid; SelectionChanged raises both notices together.
                return this.IsValid;
            }
        }


        string _description;
        /// <summary>
        /// açıklama
        /// </summary>
        public string Description
        {
            get
            {
                // Built once and cached; SelectionChanged sets _description to null, so the next
                // read rebuilds it. Multiple selections are joined with "-" in the order they were
                // added; for example, Cheese then Olive gives "Cheese-Olive".
                if(_description == null)
                {
                    if (MultipleSelect)
                    {
                        var description = new StringBuilder();
                        foreach (var selectedOption in SelectedItems)
                        {
                            if (description.Length > 0)
                            {
                                description.Append("-");
                            }
                            description.Append(selectedOption.Name);
                        }
                        _description = description.ToString();
                    }
                    else
                    {
                        _description = SelectedItem?.Name;
                    }
                }
                return _description;
            }
        }

        OptionItemViewModel _selectedItem;
        /// <summary>
        ///  Seçilen Opsiyon
        /// </summary>
        public OptionItemViewModel SelectedItem
        {
            get
            {
                return _selectedItem;
            }
            set
            {
                // In single-choice mode, picking a different option clears IsSelected on the
                // previous one, so only one option shows as selected. Assigning null leaves the
                // old option's flag unchanged.
                if(value != null && _selectedItem != null && !this.SelectedItem.Equals(value))
                {
                    this.SelectedItem.IsSelected = false;
                }
                _selectedItem = value;
                OnPropertyChanged(nameof(SelectedItem));
            }
        }


        List<OptionItemViewModel> _selectedItems;
        /// <summary>
        /// Seçilen Opsiyonlar
        /// </summary>
        public List<OptionItemViewModel> SelectedItems
        {
            get
            {
                if(_selectedItems == null)
                {
                    // Created on first use, so this getter never returns null.
                    _selectedItems = new List<OptionItemViewModel>();
                }
                return _selectedItems;
            }
        }

        List<OptionItemViewModel> _options;
        /// <summary>
        /// Mevcut bulunan Opsiyonlar
        /// </summary>
        public void LoadOptions(bool existingItem = false)
        {
            // Does its work only once per service instance that has a title. Once _options exists,
            // later calls do nothing, including calls from the Options getter.
            if(_options == null && Title != null)
            {
                _options = new List<OptionItemViewModel>();
                // Each option is priced, given its starting selection and passed through
                // SelectionChanged, so SelectedItem or SelectedItems is filled before any toggle.
                foreach (var oi in Title.Options)
                {
                    var option = new OptionItemViewModel()
                    {
                        Item = oi,
                        Price = CalculatePrice(oi.Price)
                    };
                    LoadSelection(option);
                    SelectionChanged(option);
                    _options.Add(option);
                }
                // The listener is told once, after all options are built, with existingItem passed
                // through as the loading flag.
                OnValidChanged(existingItem);
            }
           
        }

        /// <summary>
        /// Mevcut opsiyonlar
        /// </summary>
        public List<OptionItemViewModel> Options
        {
            get
            {
                // Reading Options triggers the load, so binding the list is enough to build it.
                LoadOptions();
                return _options;
            }
        }



        /// <summary>
        /// Opsiyonun seçim durumunu yükler
        /// </summary>
        private void LoadSelection(OptionItemViewModel model)
        {
            // A stored single choice takes precedence, then a stored list. Only when neither
            // exists are the title's default options preselected.
            if(Item.Item != null)
            {
                model.IsSelected = Item.Item.Equals(model.Item);
            }
            else if(Item.Items != null)
            {
                model.IsSelected = Item.Items.Contains(model.Item);
            }
            else
            {
                model.IsSelected = model.Item.IsDefault;
            }
        }

        private decimal CalculatePrice(decimal price)
        {
            // Free titles price every option at 0, whatever its stored price.
            if (Title.IsFree)
            {
                return 0;
            }

            if (Title.PriceFactorIsMultiplier)
            {
                // For multiplier titles, the option's price factor scales the part of the product
                // price above the fixed part. Example: MenuItemPrice 20, FixPrice 5 and factor 1.5
                // give (20 - 5) * 1.5 + 5 = 27.5, rounded to Decimalplaces. With RoundPrice set it
                // becomes 28, because Ceiling always rounds up.
                var totalPrice = decimal.Round((MenuItemPrice - Title.FixPrice) * price + Title.FixPrice, Decimalplaces);
                if (Title.RoundPrice)
                {
                    totalPrice = decimal.Ceiling(totalPrice);
                }
                return totalPrice;
            }
            else
            {
                // Additive titles use the option's own price unchanged.
                return price;
            }
        }

        /// <summary>
        /// geçerli değişirse neler yazılır
        /// </summary>
        private void OnValidChanged(bool loading = false)
        {
            // Any title's selection can change the line's validity, amount or price (a priced
            // extra as well), so the listener hears of every change.
            if (ValidChanged != null)
            {
                ValidChanged(loading);
            }
        }

        /// <summary>
        /// Seçilen Opsiyonlar
        /// </summary>
        public bool InstanceSelected
        {
            get
            {
                if (Title != null)
                {
                    if (Title.MultipleSelect)
                    {
                        // Multiple choice needs at least one entry in SelectedItems, and single
                        // choice needs a SelectedItem. Without a title nothing counts as selected.
                        return SelectedItems != null && SelectedItems.Count > 0;
                    }
                    else
                    {
                        return SelectedItem != null;
                    }
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Geçerlik formatı
        /// </summary>
        public bool IsValid
        {
            get
            {
                // Invalid when there is no title, or when the title is mandatory and nothing is
                // selected. Optional titles stay valid with no selection.
                return Title != null && !(Title.IsMandatory == true && InstanceSelected == false);
            }
        }


        /// <summary>
        /// Seçimleri örneğe yazar
        /// </summary>
        public OptionInstance ReadItem()
        {
            // For an invalid instance, no choice is written back and Item is returned as it
            // stands.
            if (IsValid)
            {
                if (MultipleSelect)
                {
                    // The stored list is replaced by the current selection, in the order the
                    // options were added.
                    Item.Items = SelectedItems.Select(s => s.Item).ToList();
                }
                else
                {
                    Item.Item = SelectedItem?.Item;
                }
            }
            return Item;
        }

        ICommand _selectOptionCommand;
        /// <summary>
        /// Komutu seçenek seçmek için
        /// </summary>
        public ICommand SelectOptionCommand
        {
            get
            {
                if (_selectOptionCommand == null)
                {
                    // The command parameter must be an OptionItemViewModel. The flag is flipped
                    // before SelectionChanged so that it sees the new state, and the listener is
                    // called last with loading set to false.
                    _selectOptionCommand = new RelayCommand((p) =>
                    {
                        ((OptionItemViewModel)p).IsSelected = !((OptionItemViewModel)p).IsSelected;
                        this.SelectionChanged((OptionItemViewModel)p);
                        OnValidChanged();
                    });
                }
                return _selectOptionCommand;
            }
        }

        private void SelectionChanged(OptionItemViewModel option)
        {
            if (option.IsSelected)
            {
                if (!MultipleSelect)
                {
                    SelectedItem = option;
                }
                else
                {
                    // Appended in click order, which sets the order that Description and ReadItem
                    // use.
                    SelectedItems.Add(option);
                }
            }
            else
            {
                if (!MultipleSelect)
                {
                    // Unchecking in single-choice mode clears SelectedItem only when the current
                    // one is no longer selected; unchecking some other option leaves the selection
                    // as it is.
                    if (SelectedItem != null && SelectedItem.IsSelected == false)
                    {
                        SelectedItem = null;
                    }
                }
                else
                {
                    SelectedItems.Remove(option);
                }
            }
            // The cached description is dropped and the display notices are raised after every
            // selection change, including the changes made during loading.
            this._description = null;
            OnPropertyChanged(nameof(Description));
            OnPropertyChanged(nameof(IsValid));
            OnPropertyChanged(nameof(ShowDescription));
        }
        #endregion
    }
}
