/*
 * Edits one Category in a window. OnCurrentItemChanged copies the item's code, name and
 * description into editable properties, and OnBeforeSave writes them back, so the item itself
 * stays unchanged until a save. A save is refused while Name is empty, and the empty Name is
 * reported as a validation message under Name.
 */
using ERP.Model.Catalog;
using ERP.Service.Framework;
using System.Collections.Generic;

namespace ERP.Service.Catalog
{
    /// <summary>
    /// Kategori: code (a sub category's code starts with its parent's), name and description.
    /// </summary>
    public class CategoryService : EntityServiceBase<Category>
    {
        #region Properties
        /// <summary>
        /// Kod
        /// </summary>
        public string Code { get; set; }

        private string _name;
        /// <summary>
        /// Ad
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged("Name");
                // Each set also signals a change in Name's errors, so the message from
                // GetValidationText can follow the typed value.
                InvokeErrorsChanged("Name");
            }
        }

        /// <summary>
        /// Açıklama
        /// </summary>
        public string Description { get; set; }
        #endregion

        #region Overrides
        protected override bool HasErrors
        {
            get { return string.IsNullOrEmpty(Name); }
        }

        public override bool ValuesChanged()
        {
            // These are plain string comparisons, so null and empty differ. A description loaded
            // as null and cleared to empty counts as a change.
            return CurrentItem.Code != Code || CurrentItem.Name != Name || CurrentItem.Description != Description;
        }

        protected override bool ValidateSave()
        {
            if (HasErrors)
            {
                // Signals Name's errors again so that the message appears even when the field was
                // never typed into.
                InvokeErrorsChanged("Name");
                return false;
            }
            return base.ValidateSave();
        }

        protected override System.Collections.IEnumerable GetValidationText(string propertyName)
        {
            if (propertyName == nameof(Name) && string.IsNullOrEmpty(Name))
            {
                return new List<string> { "Alan boş bırakılamaz!" };
            }
            return base.GetValidationText(propertyName);
        }

        protected override void OnBeforeSave()
        {
            CurrentItem.Code = Code;
            CurrentItem.Name = Name;
            CurrentItem.Description = Description;
        }

        protected override void OnCurrentItemChanged()
        {
            base.OnCurrentItemChanged();
            Code = CurrentItem.Code;
            Name = CurrentItem.Name;
            Description = CurrentItem.Description;
            // Code and Description are auto-properties that raise nothing when set, unlike Name,
            // so the view is told about them here.
            OnPropertyChanged("Code");
            OnPropertyChanged("Description");
        }
        #endregion
    }
}
