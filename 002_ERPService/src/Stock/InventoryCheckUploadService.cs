/*
 * Imports inventory counts from an Excel or CSV file and hands them to an InventoryCheckService,
 * across three pages driven by bound commands and property-change notifications.
 * OpenExcelFileCommand loads each sheet of the file as a DataPage, and on page 0 a sheet is chosen
 * into Item.DataPage. On page 1 sheet columns are matched to the barcode, amount and
 * expiration-date properties of Item, and MoveNext checks the matching with MatchValidation before
 * GenerateModels turns every row into an InventoryCheckItem sorted into usable and faulty lists.
 * On page 2 CompleteDataLoadingCommand copies the usable items into CheckService and closes the
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using ERP.Model.Catalog;
using ERP.Model.Stock;
using ERP.Service.Catalog.Migration.Model;
using ERP.Service.Framework;
using ERP.Service.Framework.Attributes;
using PRISAREN.Client.Cache;
using System.Linq;
using ExcelDataReader;
using System.IO;
using System.Data;
using System.Text;

namespace ERP.Service.Stock
{
    /// <summary>
    /// DataSource, Client, Close and OnPropertyChanged used below come from ServiceBase; most
    /// setters raise change events for their own name and for the enabled and visibility flags
    /// computed from them, so bindings refresh.
    /// </summary>
    public class InventoryCheckUploadService : ServiceBase
    {
        /// <summary>
        /// The three column properties stay null until Item is first read, which builds them
        /// together with the CatalogItem that holds them.
        /// </summary>
        private ModelProperty<InventoryCheckItem> productModelProperty;
        private ModelProperty<InventoryCheckItem> stockAmountModelProperty;
        private ModelProperty<InventoryCheckItem> expirationDateModelProperty;

        /// <summary>
        /// Receiver of the imported rows; it must be set before CompleteDataLoadingCommand runs, as
        /// CompleteDataLoading does nothing while it is null.
        /// </summary>
        public InventoryCheckService CheckService { get; set; }
        /// <summary>
        /// Page indices: 0 chooses the sheet, 1 matches columns and 2 shows the result and allows
        /// completion; MoveNext advances only from 0 and 1, and the navigation flags compare
        /// against these two values.
        /// </summary>
        public static int LastPage = 2;
        public static int FirstPage = 0;
        public string _categoryPrefix = "KTG";

        private CatalogItem<InventoryCheckItem, InventoryCheckUploadService> _item;

        /// <summary>
        /// Built once on first read; the order of ModelProperties is the order in which
        /// GenerateModels sets values and MatchValidation checks them.
        /// </summary>
        public CatalogItem<InventoryCheckItem, InventoryCheckUploadService> Item
        {
            get
            {
                if (_item == null)
                {
                    // Looks the cell text up in ProductsByBarcode; an unknown barcode sets Product
                    // to null instead of throwing, so the row is rejected later by ValidateItem
                    // rather than by the conversion catch.
                    productModelProperty = new ModelProperty<InventoryCheckItem>
                    {
                        Name = "Barkodu",
                        IsRequired = true,
                        SetProperty = (model, value) => { model.Product = GetProduct(value); }
                    };

                    // Convert.ToDecimal throws on text that is not a number; GenerateModels then
                    // lists the row as faulty.
                    stockAmountModelProperty = new ModelProperty<InventoryCheckItem>
                    {
                        Name = "Stok",
                        IsRequired = false,
                        SetProperty = (model, value) => { model.Amount = Convert.ToDecimal(value); }
                    };

                    // A text cell is parsed by Convert.ToDateTime with the current culture, and a
                    // numeric cell throws InvalidCastException; both failures mark the row as
                    // faulty in GenerateModels.
                    expirationDateModelProperty = new ModelProperty<InventoryCheckItem>
                    {
                        Name = "Son Kullanma Tarihi",
                        IsRequired = false,
                        SetProperty = (model, value) => { model.ExpirationDate = Convert.ToDateTime(value); }
                    };

                    _item = new CatalogItem<InventoryCheckItem, InventoryCheckUploadService>
                    {
                        Required = true,
                        Service = this,
                        ModelProperties = new List<ModelProperty<InventoryCheckItem>>
                        {
                            productModelProperty,
                            stockAmountModelProperty,
                            expirationDateModelProperty
                        }
                    };
                }

                return _item;
            }
        }

        /// <summary>
        /// Both lists are recreated on each GenerateModels run and stay null until page 1 has been
        /// passed once.
        /// </summary>
        private List<InventoryCheckItem> _availableItems;
        private List<InventoryCheckItem> _unvalidItems;

        public List<InventoryCheckItem> AvailableItems { get { return _availableItems; } }
        public List<InventoryCheckItem> UnvalidItems { get { return _unvalidItems; } }

        /// <summary>
        /// Holds one DataPage per sheet of the last opened file; null before any file is opened and
        /// after ClearDataFileCommand.
        /// </summary>
        public List<DataPage> _dataPages;

        public List<DataPage> DataPages { get { return _dataPages; } }
        /// <summary>
        /// Stored in Item.DataPage rather than in a field of its own, so choosing a sheet is the
        /// same as matching it, and MatchDataPageCancelCommand clearing Item.DataPage also clears
        /// this selection.
        /// </summary>
        public DataPage SelectedDataPage
        {
            get
            {
                return Item.DataPage;
            }
            set
            {
                Item.DataPage = value;
                OnPropertyChanged(nameof(SelectedDataPage));
                OnPropertyChanged(nameof(MatchDataPageEnabled));
            }
        }

        private int _selectedPage = 0;
        /// <summary>
        /// Written by MoveNext and MovePrevious; the navigation flags read it against FirstPage and
        /// LastPage.
        /// </summary>
        public int SelectedPage
        {
            get
            {
                return _selectedPage;
            }
            set
            {
                _selectedPage = value;

                // Update related properties in dependence of selected page.
                OnPropertyChanged(nameof(SelectedPage));
                OnPropertyChanged(nameof(MoveNextVisibility));
                OnPropertyChanged(nameof(MovePreviousVisibility));
                OnPropertyChanged(nameof(CompleteMatchVisibility));
            }
        }

        private IModelProperty _selectedModelProperty;
        /// <summary>
        /// The model property being matched; MatchCommand writes SelectedColumn into its ColumnName
        /// and MatchCancelCommand clears it.
        /// </summary>
        public IModelProperty SelectedModelProperty
        {
            get
            {
                return _selectedModelProperty;
            }
            set
            {
                _selectedModelProperty = value;

                OnPropertyChanged(nameof(SelectedModelProperty));
                OnPropertyChanged(nameof(MatchEnabled));
                OnPropertyChanged(nameof(MatchCancelEnabled));
            }
        }

        private string _selectedColumn;
        public string SelectedColumn
        {
            get
            {
                return _selectedColumn;
            }
            set
            {
                _selectedColumn = value;

                OnPropertyChanged(nameof(SelectedColumn));
                OnPropertyChanged(nameof(MatchEnabled));
            }
        }

        private string _resultText;
        public string ResultText
        {
            get
            {
                return _resultText;
            }
            set
            {
                _resultText = value;
                OnPropertyChanged(nameof(ResultText));
            }
        }

        /// <summary>
        /// Reads every row of the matched sheet and, for each matched property whose cell is not
        /// empty, passes the cell value to its SetProperty; a property with no column or an empty
        /// cell leaves its field as the new InventoryCheckItem has it. A row lands in
        /// AvailableItems only if no conversion threw and ValidateItem accepts it, otherwise in
        /// UnvalidItems, so the two counts add up to the row count.
        /// </summary>
        private void GenerateModels()
        {
            _availableItems = new List<InventoryCheckItem>();
            _unvalidItems = new List<InventoryCheckItem>();

            // Generate models on all-rows then set on their properties them with the matched properties.
            for (var r = 0; r < Item.DataPage.Data.Rows.Count; r++)
            {
                InventoryCheckItem model = new InventoryCheckItem();
                // Set by a failed conversion without leaving the loop, so the remaining properties
                // of the row are still filled in for the faulty list.
                bool badValue = false;
                foreach (var prop in Item.ModelProperties)
                {
                    if (prop.IsMatch)
                    {
                        // MatchValidation has checked that ColumnName is a column of the
                        // selected sheet.
                        var value = Item.DataPage.Data.Rows[r][prop.ColumnName];

                        // DataTable cells without a value hold DBNull.Value, so the check covers
                        // both forms of an empty cell.
                        if (value != null && value != DBNull.Value)
                        {
                            // A cell that does not convert, such as text under Stok, makes the
                            // row faulty.
                            try
                            {
                                prop.SetProperty?.Invoke(model, value);
                            }
                            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
                            {
                                badValue = true;
                            }
                        }
                    }
                }

                // Example: a found barcode with Stok 5 goes to AvailableItems; Stok "abc" throws
                // FormatException and Stok 0 fails ValidateItem, and both go to UnvalidItems.
                if (!badValue && ValidateItem(model))
                {
                    _availableItems.Add(model);
                }
                else
                {
                    _unvalidItems.Add(model);
                }

            }

            // Summary shown on the last page, usable rows first, then faulty rows; the list
            // notifications that follow make bound views reload both lists.
            ResultText = $"Aktarılacak Kayıt sayısı: {AvailableItems?.Count}, sorunlu kayıt sayısı: {UnvalidItems?.Count}";
            OnPropertyChanged(nameof(AvailableItems));
            OnPropertyChanged(nameof(UnvalidItems));
        }

        /// <summary>
        /// Accepts a row only with a known product and an amount above zero; the expiration date is
        /// not checked, so a row without one is still usable.
        /// </summary>
        private bool ValidateItem(InventoryCheckItem item)
        {
            if (item.Product == null)
            {
                return false;
            }

            if (item.Amount <= 0)
            {
                return false;
            }

            return true;
        }

        private Dictionary<string, Product> _productsByBarcode;
        /// <summary>
        /// Built once from DataSource.Products and kept for the lifetime of this service, so
        /// products added later are not found. Keys compare exactly and case-sensitively, so a
        /// barcode cell read as a number loses leading zeros: a stored "0123" does not match a cell
        /// holding 123.
        /// </summary>
        public Dictionary<string, Product> ProductsByBarcode
        {
            get
            {
                if (_productsByBarcode == null)
                {
                    var products = this.DataSource.Products.GetItems();
                    // Products without a barcode can match no row; of products sharing a barcode
                    // the first is taken.
                    _productsByBarcode = products.Where(p => !String.IsNullOrEmpty(p.Barcode)).GroupBy(p => p.Barcode).ToDictionary(g => g.Key, g => g.First());
                }
                return _productsByBarcode;
            }
        }

        /// <summary>
        /// GenerateModels calls this only with a non-null, non-DBNull value; the value's ToString
        /// is the lookup key and a miss yields null.
        /// </summary>
        private Product GetProduct(object v)
        {
            Product result;
            if (!ProductsByBarcode.TryGetValue(v.ToString(), out result))
            {
                return null;
            }
            return result;
        }

        private System.Windows.Input.ICommand _openExcelFileCommand;
        public System.Windows.Input.ICommand OpenExcelFileCommand
        {
            get
            {
                if (_openExcelFileCommand == null)
                {
                    _openExcelFileCommand = new RelayCommand(
                        p =>
                        {
                            // On a null or empty path the command returns and the loaded pages
                            // stay as they were.
                            string fileLocation = Client.OpenFileDialog("Excel Files|*.xls;*.xlsx;*.xlsm| CSV files (*.csv)|*.csv| All files (*.*)|*.*");

                            if (String.IsNullOrEmpty(fileLocation))
                            {
                                return;
                            }

                            // The reader falls back to code page 1252 and .xls files name theirs,
                            // which .NET has only once the code pages are registered.
                            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

                            using (var stream = File.Open(fileLocation, FileMode.Open, FileAccess.Read))
                            {
                                // Only the .csv extension, in any letter case, selects the CSV
                                // reader; every other file goes to CreateReader, which picks the
                                // binary or OpenXML reader from the file content.
                                using (var reader = Path.GetExtension(fileLocation).Equals(".csv", StringComparison.OrdinalIgnoreCase) ? ExcelReaderFactory.CreateCsvReader(stream) : ExcelReaderFactory.CreateReader(stream))
                                {
                                    // With UseHeaderRow the first row of each sheet becomes the
                                    // column names offered for matching, and data rows start at
                                    // the second row.
                                    var result = reader.AsDataSet(new ExcelDataSetConfiguration()
                                    {
                                        ConfigureDataTable = (_) => new ExcelDataTableConfiguration()
                                        {
                                            UseHeaderRow = true
                                        },
                                    });

                                    // A new file replaces all pages and its first sheet is
                                    // selected below; column matches made earlier stay on the
                                    // model properties.
                                    _dataPages = new List<DataPage>();

                                    foreach (DataTable dt in result.Tables)
                                    {
                                        var dp = new DataPage();
                                        dp.Columns = new HashSet<string>();

                                        foreach (var col in dt.Columns)
                                        {
                                            // DataColumn.ToString returns the column name, which
                                            // is the header text here.
                                            dp.Columns.Add(col.ToString());
                                        }

                                        dp.Data = dt;
                                        _dataPages.Add(dp);
                                    }

                                    // Null when the file yields no sheets, which leaves
                                    // MatchDataPageEnabled false.
                                    this.SelectedDataPage = DataPages.FirstOrDefault();
                                    OnPropertyChanged(nameof(DataPages));
                                    OnPropertyChanged(nameof(DataPageListHeadVisibility));
                                }
                            }
                        }
                    );
                }

                return _openExcelFileCommand;
            }
        }

        public string CategoryPrefix
        {
            get
            {
                return _categoryPrefix;
            }
            set
            {
                _categoryPrefix = value;
                OnPropertyChanged(nameof(CategoryPrefix));
            }
        }

        /// <summary>
        /// Needs both a column and a property chosen before a match can be made.
        /// </summary>
        public bool MatchEnabled
        {
            get
            {
                return SelectedColumn != null && SelectedModelProperty != null;
            }
        }

        public bool MatchDataPageEnabled
        {
            get
            {
                return SelectedDataPage != null && Item != null;
            }
        }

        public bool MatchDataPageCancelEnabled
        {
            get
            {
                return Item != null && Item.IsMatch == true;
            }
        }

        /// <summary>
        /// Needs a property that already holds a column, since cancelling clears that column.
        /// </summary>
        public bool MatchCancelEnabled
        {
            get
            {
                return SelectedModelProperty != null && SelectedModelProperty.ColumnName != null;
            }
        }

        /// <summary>
        /// MoveNext is hidden on the last page, MovePrevious on the first, and CompleteMatch shows
        /// only on the last.
        /// </summary>
        public bool MoveNextVisibility
        {
            get
            {
                return SelectedPage != LastPage;
            }
        }

        public bool MovePreviousVisibility
        {
            get
            {
                return SelectedPage != FirstPage;
            }
        }

        public bool CompleteMatchVisibility
        {
            get
            {
                return SelectedPage == LastPage;
            }
        }

        private string _validationError = null;
        public string ValidationError
        {
            get
            {
                return _validationError;
            }
            set
            {
                _validationError = value;
                OnPropertyChanged(nameof(ValidationError));
                OnPropertyChanged(nameof(HasError));
            }
        }

        /// <summary>
        /// True for any non-empty message; MoveNext clears ValidationError first, so a message from
        /// an earlier attempt does not linger.
        /// </summary>
        public bool HasError
        {
            get
            {
                return !String.IsNullOrEmpty(ValidationError);
            }
        }

        private System.Windows.Input.ICommand _matchCancelCommand;
        public System.Windows.Input.ICommand MatchCancelCommand
        {
            get
            {
                if (_matchCancelCommand == null)
                {
                    _matchCancelCommand = new RelayCommand(
                        p =>
                        {
                            // Clearing ColumnName unmatches the property, so GenerateModels no
                            // longer fills it from the sheet.
                            SelectedModelProperty.ColumnName = null;
                            OnPropertyChanged(nameof(MatchEnabled));
                            OnPropertyChanged(nameof(MatchCancelEnabled));
                        }
                    );
                }

                return _matchCancelCommand;
            }
        }

        private System.Windows.Input.ICommand _matchCommand;
        public System.Windows.Input.ICommand MatchCommand
        {
            get
            {
                if (_matchCommand == null)
                {
                    _matchCommand = new RelayCommand(
                        p =>
                        {
                            // Records the selected sheet in Item.DataPage, which SelectedDataPage
                            // already reads, before storing the column on the property.
                            Item.DataPage = SelectedDataPage;
                            SelectedModelProperty.ColumnName = SelectedColumn;
                            OnPropertyChanged(nameof(MatchEnabled));
                            OnPropertyChanged(nameof(MatchCancelEnabled));
                        }
                    );
                }

                return _matchCommand;
            }
        }

        private System.Windows.Input.ICommand _matchDataPageCancelCommand;
        public System.Windows.Input.ICommand MatchDataPageCancelCommand
        {
            get
            {
                if (_matchDataPageCancelCommand == null)
                {
                    _matchDataPageCancelCommand = new RelayCommand(
                        p =>
                        {
                            // Because SelectedDataPage reads Item.DataPage, this also clears the
                            // chosen sheet.
                            Item.DataPage = null;
                            OnPropertyChanged(nameof(MatchDataPageEnabled));
                            OnPropertyChanged(nameof(MatchDataPageCancelEnabled));
                        }
                    );
                }

                return _matchDataPageCancelCommand;
            }
        }


        private System.Windows.Input.ICommand _matchDataPageCommand;
        public System.Windows.Input.ICommand MatchDataPageCommand
        {
            get
            {
                if (_matchDataPageCommand == null)
                {
                    _matchDataPageCommand = new RelayCommand(
                        p =>
                        {
                            // Reassigns the sheet already held through SelectedDataPage; the
                            // notifications refresh the sheet buttons.
                            Item.DataPage = SelectedDataPage;
                            OnPropertyChanged(nameof(MatchDataPageEnabled));
                            OnPropertyChanged(nameof(MatchDataPageCancelEnabled));
                        }
                    );
                }

                return _matchDataPageCommand;
            }
        }
        private System.Windows.Input.ICommand _moveNextCommand;
        public System.Windows.Input.ICommand MoveNextCommand
        {
            get
            {
                if (_moveNextCommand == null)
                {
                    _moveNextCommand = new RelayCommand(
                        p =>
                        {
                            MoveNext();
                        }
                    );
                }

                return _moveNextCommand;
            }
        }

        private System.Windows.Input.ICommand _movePreviousCommand;
        public System.Windows.Input.ICommand MovePreviousCommand
        {
            get
            {
                if (_movePreviousCommand == null)
                {
                    _movePreviousCommand = new RelayCommand(
                        p =>
                        {
                            MovePrevious();
                        }
                    );
                }

                return _movePreviousCommand;
            }
        }

        private System.Windows.Input.ICommand _completeDataLoadingCommand;
        public System.Windows.Input.ICommand CompleteDataLoadingCommand
        {
            get
            {
                if (_completeDataLoadingCommand == null)
                {
                    _completeDataLoadingCommand = new RelayCommand(
                        p =>
                        {
                            // Copies the usable rows before Close, so the items reach CheckService
                            // even though the dialog goes away right after.
                            CompleteDataLoading();
                            this.Close();
                        }
                    );
                }

                return _completeDataLoadingCommand;
            }
        }

        private System.Windows.Input.ICommand _clearDataFileCommand;
        public System.Windows.Input.ICommand ClearDataFileCommand
        {
            get
            {
                if (_clearDataFileCommand == null)
                {
                    _clearDataFileCommand = new RelayCommand(
                        p =>
                        {
                            // Only the sheet list is dropped; Item.DataPage and the column matches
                            // stay as they were.
                            _dataPages = null;
                            OnPropertyChanged(nameof(DataPages));
                            OnPropertyChanged(nameof(DataPageListHeadVisibility));
                        }
                    );
                }

                return _clearDataFileCommand;
            }
        }

        /// <summary>
        /// For each usable row it takes CheckService.EmptyItem, makes that object the selected
        /// item, then copies product, amount and expiration date into it. Nothing happens when
        /// CheckService is unset or no row passed validation.
        /// </summary>
        private void CompleteDataLoading()
        {
            if (AvailableItems != null && AvailableItems.Count > 0 && CheckService != null)
            {
                foreach (var item in AvailableItems)
                {
                    var empty = CheckService.EmptyItem;
                    CheckService.SelectedItem = empty;
                    empty.Product = item.Product;
                    empty.Amount = item.Amount;
                    empty.ExpirationDate = item.ExpirationDate;            
                }
            }
        }

        /// <summary>
        /// Works on a copy of the page index and writes it back once, so a failed check leaves the
        /// page unchanged. Page 0 needs MatchDataPageValidation and fails without a message; page 1
        /// needs MatchValidation, shows ValidationError on failure, and otherwise builds the models
        /// before advancing. On page 2 the index is written back unchanged.
        /// </summary>
        public void MoveNext()
        {
            var selectedPage = this.SelectedPage;
            ValidationError = null;
            if (selectedPage == 0)
            {
                if (!MatchDataPageValidation())
                {
                    return;
                }

                selectedPage++;
            }
            else if (selectedPage == 1)
            {
                if (!MatchValidation())
                {
                    ValidationError = "Sistem modelinde eşleştirilmesi zorunlu kolonlar eşleştirilmemiştir veya aynı excel kolonu birden fazla sistem kolonu ile eşleştirilmiş!";
                    return;
                }

                GenerateModels();

                selectedPage++;
            }

            this.SelectedPage = selectedPage;
        }

        /// <summary>
        /// Steps back one page; nothing is validated or rebuilt, and the lists from GenerateModels
        /// stay until page 1 is passed again.
        /// </summary>
        public void MovePrevious()
        {
            this.SelectedPage--;
        }

        /// <summary>
        /// Delegates to Item.IsValid, which decides whether the sheet choice on page 0 is enough to
        /// go on.
        /// </summary>
        public bool MatchDataPageValidation()
        {
            return Item.IsValid;
        }

        /// <summary>
        /// Flags every property sharing a column with another or matched to a column the selected
        /// sheet does not have, such as one kept from another sheet or file, then fails on the
        /// first invalid property, including a required one left unmatched.
        /// </summary>
        public bool MatchValidation()
        {
            // Maps each column name to the first property matched to it, so a second property on
            // that column can flag both. Example: with Barkodu and Stok both on column A, Barkodu
            // is stored, then Stok finds A taken and both get HasError.
            var usedColumns = new Dictionary<string, IModelProperty>();

            foreach (var prop in Item.ModelProperties)
            {
                // Reset first so flags from an earlier run clear once the matching is corrected.
                prop.HasError = false;

                if (prop.IsMatch)
                {
                    if (!Item.DataPage.Columns.Contains(prop.ColumnName))
                    {
                        prop.HasError = true;
                    }
                    else if (!usedColumns.ContainsKey(prop.ColumnName))
                    {
                        usedColumns.Add(prop.ColumnName, prop);
                    }
                    else
                    {
                        prop.HasError = true;
                        usedColumns[prop.ColumnName].HasError = true;
                    }
                }

                if (!prop.IsValid)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True once a file has been opened, until ClearDataFileCommand drops the pages.
        /// </summary>
        public bool DataPageListHeadVisibility
        {
            get
            {
                return _dataPages != null;
            }
        }

        /// <summary>
        /// Closes the dialog registered under this service's Id.
        /// </summary>
        protected override void Close()
        {
            Client.CloseDialog(this.Id);
        }
    }
}
