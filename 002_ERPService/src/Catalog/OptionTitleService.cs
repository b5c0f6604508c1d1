using ERP.Model.Catalog;
using ERP.Service.Framework;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace ERP.Service.Catalog
{
    /// <summary>
    /// Seçenek başlığı: one option group of the menu item open in its window, with its options.
    /// It is stored in the menu item, so saving or deleting here changes the menu item window's
    /// list, and the menu item keeps it when that window is saved.
    /// </summary>
    public class OptionTitleService : ServiceBase
    {
        #region Properties
        public MenuItemService MenuItemService { get; private set; }

        /// <summary>
        /// The title being edited; null for a new one.
        /// </summary>
        public OptionTitle CurrentItem { get; private set; }

        public bool IsNew
        {
            get { return CurrentItem == null; }
        }

        /// <summary>
        /// Başlık; required.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Seçim zorunlu
        /// </summary>
        public bool IsMandatory { get; set; }

        /// <summary>
        /// Çoklu seçim
        /// </summary>
        public bool MultipleSelect { get; set; }

        /// <summary>
        /// Seçenek miktarı belirler
        /// </summary>
        public bool IsAmount { get; set; }

        /// <summary>
        /// Fiyat çarpanı: an option's price multiplies the menu price above FixPrice.
        /// </summary>
        public bool PriceFactorIsMultiplier { get; set; }

        public decimal FixPrice { get; set; }

        /// <summary>
        /// Fiyatı yukarı yuvarla
        /// </summary>
        public bool RoundPrice { get; set; }

        /// <summary>
        /// Ücretsiz
        /// </summary>
        public bool IsFree { get; set; }

        /// <summary>
        /// Seçenekler: copies, written to the title on save.
        /// </summary>
        public List<OptionItem> Options { get; private set; }
        #endregion

        #region Methods
        public void EditItem(MenuItemService menuItemService, OptionTitle title)
        {
            MenuItemService = menuItemService;
            CurrentItem = title;
            OptionTitle item = title ?? new OptionTitle();
            Name = item.Name;
            IsMandatory = item.IsMandatory;
            MultipleSelect = item.MultipleSelect;
            IsAmount = item.IsAmount;
            PriceFactorIsMultiplier = item.PriceFactorIsMultiplier;
            FixPrice = item.FixPrice;
            RoundPrice = item.RoundPrice;
            IsFree = item.IsFree;
            Options = (item.Options ?? new List<OptionItem>()).Select(o => new OptionItem { Name = o.Name, Amount = o.Amount, Price = o.Price, IsDefault = o.IsDefault }).ToList();
        }

        protected override void Close()
        {
            Client.CloseDialog(Id);
        }
        #endregion

        #region Commands
        private ICommand _saveCommand;
        /// <summary>
        /// A title without a name is not saved.
        /// </summary>
        public ICommand SaveCommand
        {
            get
            {
                if (_saveCommand == null)
                {
                    _saveCommand = new RelayCommand(p =>
                    {
                        if (string.IsNullOrEmpty(Name))
                        {
                            return;
                        }
                        OptionTitle title = new OptionTitle { Name = Name, IsMandatory = IsMandatory, MultipleSelect = MultipleSelect, IsAmount = IsAmount, PriceFactorIsMultiplier = PriceFactorIsMultiplier, FixPrice = FixPrice, RoundPrice = RoundPrice, IsFree = IsFree, Options = Options.ToList() };
                        if (IsNew)
                        {
                            MenuItemService.Options.Add(title);
                        }
                        else
                        {
                            MenuItemService.Options[MenuItemService.Options.IndexOf(CurrentItem)] = title;
                        }
                        Client.CloseDialog(Id);
                    });
                }
                return _saveCommand;
            }
        }

        private ICommand _deleteCommand;
        public ICommand DeleteCommand
        {
            get
            {
                if (_deleteCommand == null)
                {
                    _deleteCommand = new RelayCommand(p =>
                    {
                        if (!IsNew && Client.ShowComfirmation("Bu kaydı silmek istediğinize emin misiniz?", "Silme İşlemi"))
                        {
                            MenuItemService.Options.Remove(CurrentItem);
                            Client.CloseDialog(Id);
                        }
                    });
                }
                return _deleteCommand;
            }
        }
        #endregion
    }
}
