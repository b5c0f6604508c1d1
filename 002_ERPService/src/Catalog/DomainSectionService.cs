/*
 * Edits one DomainSection, a hall's name and its table count, in a window. Values are copied from
 * the item when it changes and written back to it before saving. A save is refused while Name is
 * empty.
 */
using ERP.Model.Sales;
using ERP.Service.Framework;
using System.Collections.Generic;

namespace ERP.Service.Catalog
{
    /// <summary>
    /// Salon: a hall of the restaurant and its number of tables, which the check manager numbers
    /// from 1.
    /// </summary>
    public class DomainSectionService : EntityServiceBase<DomainSection>
    {
        #region Properties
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
                InvokeErrorsChanged("Name");
            }
        }

        /// <summary>
        /// Masa sayısı
        /// </summary>
        public int TableCount { get; set; }
        #endregion

        #region Overrides
        protected override bool HasErrors
        {
            get { return string.IsNullOrEmpty(Name); }
        }

        public override bool ValuesChanged()
        {
            // Compares each edited value with the stored item. A table count edited back to its
            // loaded value counts as no change.
            return CurrentItem.Name != Name || CurrentItem.TableCount != TableCount;
        }

        protected override bool ValidateSave()
        {
            if (HasErrors)
            {
                // Signals Name's errors again so that an empty name nobody has typed into shows
                // its message on the failed save. The base check runs only when a name is set.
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
            // Only Name has a message of its own; every other property's text comes from the base
            // class.
            return base.GetValidationText(propertyName);
        }

        protected override void OnBeforeSave()
        {
            CurrentItem.Name = Name;
            CurrentItem.TableCount = TableCount;
        }

        protected override void OnCurrentItemChanged()
        {
            base.OnCurrentItemChanged();
            Name = CurrentItem.Name;
            TableCount = CurrentItem.TableCount;
            // TableCount raises no change when set, so it is announced here. Name's setter has
            // already announced itself.
            OnPropertyChanged("TableCount");
        }
        #endregion
    }
}
