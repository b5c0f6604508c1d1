/*
 * Extends the product window with the menu item's option titles. The titles are copied into an
 * observable collection when the item changes. The add and edit commands open OptionTitleService
 * windows on this service, and those windows add to, replace in or remove from that collection.
 * OnBeforeSave first writes the base product values, then stores the collection's contents in the
 * item.
 */
using ERP.Model.Catalog;
using ERP.Service.Framework;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace ERP.Service.Catalog
{
    /// <summary>
    /// Menü öğesi: a product of the restaurant with its option titles, which are stored in it and
    /// edited in the option title window.
    /// </summary>
    public class MenuItemService : ProductService
    {
        #region Properties
        private ObservableCollection<OptionTitle> _options;
        /// <summary>
        /// Seçenek başlıkları
        /// </summary>
        public ObservableCollection<OptionTitle> Options
        {
            get { return _options; }
        }
        #endregion

        #region Commands
        private ICommand _addOptionTitleCommand;
        public ICommand AddOptionTitleCommand
        {
            get
            {
                if (_addOptionTitleCommand == null)
                {
                    // A null title makes OptionTitleService treat the window as a new title and
                    // append it to Options on save.
                    _addOptionTitleCommand = new RelayCommand(p => OpenOptionTitle(null));
                }
                return _addOptionTitleCommand;
            }
        }

        private ICommand _editOptionTitleCommand;
        /// <summary>
        /// Opens the option title given as the parameter.
        /// </summary>
        public ICommand EditOptionTitleCommand
        {
            get
            {
                if (_editOptionTitleCommand == null)
                {
                    _editOptionTitleCommand = new RelayCommand(p =>
                    {
                        // Any other parameter, including null, is ignored.
                        if (p is OptionTitle)
                        {
                            OpenOptionTitle((OptionTitle)p);
                        }
                    });
                }
                return _editOptionTitleCommand;
            }
        }

        private void OpenOptionTitle(OptionTitle title)
        {
            OptionTitleService service = Client.GetService<OptionTitleService>();
            // EditItem is given this service so that the option window writes into this instance's
            // Options collection.
            service.EditItem(this, title);
            Client.OpenWindow(service, true);
        }
        #endregion

        #region Overrides
        public override bool ValuesChanged()
        {
            // Order and element equality both count. OptionTitleService replaces an edited title
            // with a new object, so even an unaltered edit shows as a change. A null stored list
            // compares as empty.
            return base.ValuesChanged() || !Options.SequenceEqual(CurrentItem.Options ?? new List<OptionTitle>());
        }

        protected override void OnBeforeSave()
        {
            base.OnBeforeSave();
            // The item receives a fresh list copy, so later edits to Options do not reach it until
            // the next save.
            CurrentItem.Options = Options.ToList();
        }

        protected override void OnCurrentItemChanged()
        {
            // Built before the base call, so Options already holds the new item's titles while the
            // base work runs. The copy means edits change only this collection until a save.
            _options = new ObservableCollection<OptionTitle>(CurrentItem.Options ?? new List<OptionTitle>());
            base.OnCurrentItemChanged();
            OnPropertyChanged("Options");
        }
        #endregion
    }
}
