using ERP.Model.Catalog;
using ERP.Service.Framework;
using System.Windows.Input;

namespace ERP.Service.Catalog
{
    /// <summary>
    /// Birim: the quantity type of the product (or menu item) open in its window. It is stored in
    /// the product, so saving or deleting here changes the product window's unit, and the product
    /// keeps it when that window is saved.
    /// </summary>
    public class QuantityTypeService : ServiceBase
    {
        #region Properties
        public ProductService ProductService { get; private set; }

        /// <summary>
        /// The product has no unit yet.
        /// </summary>
        public bool IsNew
        {
            get { return ProductService.QuantityType == null; }
        }

        /// <summary>
        /// Miktar değiştirilebilir
        /// </summary>
        public bool UpdateQuantity { get; set; }

        /// <summary>
        /// Tam sayı
        /// </summary>
        public bool IsInteger { get; set; }

        /// <summary>
        /// Varsayılan miktar
        /// </summary>
        public decimal DefaultValue { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Takes the product window's unit, or the catalog's default values for a new one.
        /// </summary>
        public void EditItem(ProductService productService)
        {
            ProductService = productService;
            QuantityType item = productService.QuantityType ?? Client.GetService<CatalogService>().DefaultQuantityType;
            UpdateQuantity = item.UpdateQuantity;
            IsInteger = item.IsInteger;
            DefaultValue = item.DefaultValue;
        }

        protected override void Close()
        {
            Client.CloseDialog(Id);
        }
        #endregion

        #region Commands
        private ICommand _saveCommand;
        public ICommand SaveCommand
        {
            get
            {
                if (_saveCommand == null)
                {
                    _saveCommand = new RelayCommand(p =>
                    {
                        ProductService.QuantityType = new QuantityType { UpdateQuantity = UpdateQuantity, IsInteger = IsInteger, DefaultValue = DefaultValue };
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
                            ProductService.QuantityType = null;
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
