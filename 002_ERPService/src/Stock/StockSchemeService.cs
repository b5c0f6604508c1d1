/*
 * Edits a shelf plan's name, code, grid size and position, holding edits in local override fields
 * while CurrentItem keeps the stored values. A null override makes its getter fall back to
 * CurrentItem, and OnBeforeSave copies every effective value back before the base save. Setting
 * Code looks for another saved plan with the same code. Lowering RowCount or ColumnCount on an
 * existing plan asks DataSource.ShelfCells whether the cells being cut hold stock. These results
 * feed HasErrors, ValidateSave and GetValidationText, and OnCurrentItemChanged and
 * OnAfterCreateNewItem reset them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ERP.Service.Framework.Attributes;

namespace ERP.Service.Stock
{
    /// <summary>
    /// Raf planıyla alakalı işlemlerin yapıldığı servis
    /// </summary>
    [Authentication(AvailablePackages = "BD_B,BD_K", Modul = "RayonManagement")]
    public class StockSchemeService : ERP.Service.Framework.EntityServiceBase<Model.Stock.StockScheme>
    {
        /// <summary>
        /// Another saved plan (Id &gt; 0) with the same code as the one being edited, or null; any
        /// non-null value blocks saving.
        /// </summary>
        private Model.Stock.StockScheme sameCode;

        string _name;
        /// <summary>
        /// Planın adı
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged("Name");
                InvokeErrorsChanged("Name");
            }
        }

        string _code;
        /// <summary>
        /// Planın kodu
        /// </summary>
        public string Code
        {
            get { return _code; }
            set
            {
                _code = value;
                // Cleared first, so that an empty code, which skips the lookup, leaves no stale
                // duplicate behind.
                sameCode = null;
                if (!string.IsNullOrEmpty(Code))
                {
                    // The lookup skips unsaved items and the current item itself, so re-entering a
                    // plan's own code is not an error; e.g. editing plan 7 to "A1" while saved
                    // plan 3 has "A1" sets sameCode to plan 3.
                    PRISAREN.Client.Cache.DataList<Model.Stock.StockScheme> items = Dataset.GetItems();
                    sameCode = items.FirstOrDefault(p => p.Id > 0 && p.Id != CurrentItem.Id && p.Code == Code);
                }
                OnPropertyChanged("Code");
                InvokeErrorsChanged("Code");
            }
        }

        /// <summary>
        /// True when the new row count would drop rows that still hold stock; only the RowCount
        /// setter and the reset methods change it.
        /// </summary>
        bool rowsContainsStock;

        /// <summary>
        /// Null means the rows were not edited, and RowCount then reads CurrentItem.RowCount.
        /// </summary>
        int? _rowCount;
        /// <summary>
        /// Planın satır sayısı
        /// </summary>
        public int RowCount
        {
            get { return _rowCount ?? CurrentItem.RowCount; }
            set
            {
                _rowCount = value;
                rowsContainsStock = false;
                // Only existing plans are checked, and only on a decrease: 5 stored rows set to 3
                // calls ContainsStock with 3 and no column limit, while going from 5 to 7 leaves
                // the flag false.
                if (!IsNew)
                {
                    if (CurrentItem.RowCount > _rowCount)
                    {
                        rowsContainsStock = DataSource.ShelfCells.ContainsStock(CurrentItem, _rowCount, null);
                    }
                }
            }
        }

        bool columnsContainsStock;

        int? _columnCount;
        /// <summary>
        /// Planın sütun sayısı
        /// </summary>
        public int ColumnCount
        {
            get { return _columnCount ?? CurrentItem.ColumnCount; }
            set
            {
                _columnCount = value;
                columnsContainsStock = false;
                if (!IsNew)
                {
                    if (CurrentItem.ColumnCount > _columnCount)
                    {
                        // Column counterpart of the row check: the row argument is null and the
                        // new column count is passed.
                        columnsContainsStock = DataSource.ShelfCells.ContainsStock(CurrentItem, null, _columnCount);
                    }
                }
            }
        }

        /// <summary>
        /// XPosition and YPosition use the same override-or-fallback pattern but take no part in
        /// validation.
        /// </summary>
        int? _xPosition;
        /// <summary>
        /// Planın soldan konumu
        /// </summary>
        public int XPosition
        {
            get { return _xPosition ?? CurrentItem.XPosition; }
            set { _xPosition = value; }
        }

        int? _yPosition;
        /// <summary>
        /// Planın yukarıdan konumu
        /// </summary>
        public int YPosition
        {
            get { return _yPosition ?? CurrentItem.YPosition; }
            set { _yPosition = value; }
        }

        /// <summary>
        /// Silinebilir mi?
        /// </summary>
        [Framework.Attributes.Permission(Disabled = true)]
        public override bool CanBeDeletedItem { get { return false; } }

        /// <summary>
        /// Seçili öğe değiştiğinde çalışır
        /// </summary>
        protected override void OnCurrentItemChanged()
        {
            base.OnCurrentItemChanged();
            // Name and Code go through their setters, so the duplicate check reruns against the
            // newly selected item; the numeric overrides are then nulled so that their getters
            // read the new item.
            Name = CurrentItem.Name;
            Code = CurrentItem.Code;
            _rowCount = null;
            _columnCount = null;
            _xPosition = null;
            _yPosition = null;
            rowsContainsStock = false;
            columnsContainsStock = false;
            // The backing fields were changed directly, so the UI is told explicitly to reread
            // these values and their errors.
            OnPropertyChanged("RowCount");
            OnPropertyChanged("ColumnCount");
            OnPropertyChanged("XPosition");
            OnPropertyChanged("YPosition");
            InvokeErrorsChanged("RowCount");
            InvokeErrorsChanged("ColumnCount");
        }

        /// <summary>
        /// Yeni bir öğe oluşturulduğunda çalışır
        /// </summary>
        protected override void OnAfterCreateNewItem()
        {
            base.OnAfterCreateNewItem();
            // The backing fields are set directly, bypassing the setters, so no duplicate lookup
            // or stock check runs for the fresh item. XPosition starts at 0, while YPosition falls
            // back to the new item's value.
            _name = null;
            _rowCount = null;
            _columnCount = null;
            _xPosition = 0;
            _yPosition = null;
            _code = null;
            sameCode = null;
            columnsContainsStock = false;
            rowsContainsStock = false;
            OnPropertyChanged("Name");
            OnPropertyChanged("Code");
            OnPropertyChanged("RowCount");
            OnPropertyChanged("ColumnCount");
            OnPropertyChanged("XPosition");
            OnPropertyChanged("YPosition");
        }

        /// <summary>
        /// Bir öğe düzenlenmeye başlandığında çalışır
        /// </summary>
        protected override void OnAfterEditItem()
        {
        }

        /// <summary>
        /// Nesnede hata(lar) var mı?
        /// </summary>
        protected override bool HasErrors
        {
            get
            {
                // A zero row or column count is an error, as are a duplicate code and a flagged
                // stock loss; a null Name or Code counts the same as an empty one.
                return base.HasErrors || string.IsNullOrEmpty(Name) || 
                    string.IsNullOrEmpty(Code) || RowCount == 0 || ColumnCount == 0 || sameCode != null || rowsContainsStock || columnsContainsStock;
            }
        }

        /// <summary>
        /// Kaydetme için ön şartları kontrol eder
        /// </summary>
        /// <returns>Sorun yoksa true, bir sorun varsa false</returns>
        protected override bool ValidateSave()
        {
            if (HasErrors)
            {
                // Raising the errors-changed notice for each validated field shows every message
                // at once before the save is refused; the base check runs only when the local
                // rules pass.
                InvokeErrorsChanged("Name");
                InvokeErrorsChanged("Code");
                InvokeErrorsChanged("RowCount");
                InvokeErrorsChanged("ColumnCount");
                return false;
            }
            else
            {
                return base.ValidateSave();
            }
        }

        /// <summary>
        /// Belirlenen alan için geçerlilik kuralları belirtilir
        /// </summary>
        /// <param name="propertyName">Kural belirlenecek adı</param>
        /// <returns>Kuraldaki hatalar</returns>
        protected override IEnumerable GetValidationText(string propertyName)
        {
            // Each rule returns a list holding one message, and a property with no local problem
            // falls through to the base rules at the end; an empty value is reported before a
            // duplicate or stock problem.
            if (propertyName == "Name")
            {
                if (string.IsNullOrEmpty(Name))
                {
                    return new List<string> { "Alan boş bırakılamaz!" };
                }
            }
            else if (propertyName == "Code")
            {
                if (string.IsNullOrEmpty(Code))
                {
                    return new List<string> { "Alan boş bırakılamaz!" };
                }
                else if (sameCode != null)
                {
                    return new List<string> { "Aynı koda sahip reyon bulunmaktadır!" };
                }
            }
            else if (propertyName == "RowCount")
            {
                if (RowCount == 0)
                {
                    return new List<string> { "Alan boş bırakılamaz!" };
                }
                else if (rowsContainsStock)
                {
                    return new List<string> { "Raflar dolu olduğu için satır azaltamazsınız!" };
                }
            }
            else if (propertyName == "ColumnCount")
            {
                if (ColumnCount == 0)
                {
                    return new List<string> { "Alan boş bırakılamaz!" };
                }
                else if (columnsContainsStock)
                {
                    return new List<string> { "Raflar dolu olduğu için sütun azaltamazsınız!" };
                }
            }
            return base.GetValidationText(propertyName);
        }

        public override bool ValuesChanged()
        {
            // Because unset overrides fall back to CurrentItem, this is true only for fields
            // actually changed to a different value.
            return (CurrentItem.Name != Name || CurrentItem.Code != Code || CurrentItem.RowCount != RowCount || CurrentItem.ColumnCount != ColumnCount || CurrentItem.XPosition != XPosition || CurrentItem.YPosition != YPosition);
        }

        /// <summary>
        /// Kaydedilmeden hemen önce çalışan method
        /// </summary>
        protected override void OnBeforeSave()
        {
            // Effective values are written to CurrentItem before base.OnBeforeSave runs, so the
            // base step sees the edited plan.
            CurrentItem.RowCount = RowCount;
            CurrentItem.ColumnCount = ColumnCount;
            CurrentItem.XPosition = XPosition;
            CurrentItem.YPosition = YPosition;
            CurrentItem.Name = Name;
            CurrentItem.Code = Code;
            base.OnBeforeSave();
        }

        /// <summary>
        /// Öğe kaydedildikten sonra çalışan method
        /// </summary>
        protected override void OnAfterSave()
        {
            base.OnAfterSave();
            // Refreshes the shelf cells that later ContainsStock checks consult once a plan is
            // saved; a delete does the same below.
            DataSource.ShelfCells.Refresh();
        }

        /// <summary>
        /// Öğe silindikten sonra çalışan method
        /// </summary>
        protected override void OnAfterDelete()
        {
            base.OnAfterDelete();
            DataSource.ShelfCells.Refresh();
        }

    }
}
