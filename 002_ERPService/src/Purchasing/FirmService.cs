/*
 * Edit model for one firm. When the current item changes, its name and a copied contact list are
 * loaded into bindable properties. Commands add and remove contacts on that copy. ValuesChanged
 * compares the copy with the stored item. Before saving, the name and fresh copies of the contacts
 * are written back. An empty name blocks saving and shows a validation message.
 */
using ERP.Model.Purchasing;
using ERP.Service.Framework;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace ERP.Service.Purchasing
{
    /// <summary>
    /// A firm with its contacts. The contacts are edited as copies and written back on save.
    /// </summary>
    public class FirmService : EntityServiceBase<Firm>
    {
        #region Properties
        private string _name;
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                // Raising ErrorsChanged on every set makes the view recheck the empty-name rule
                // each time the name changes.
                OnPropertyChanged("Name");
                InvokeErrorsChanged("Name");
            }
        }

        private ObservableCollection<FirmContact> _contacts;
        public ObservableCollection<FirmContact> Contacts
        {
            get { return _contacts; }
            private set
            {
                _contacts = value;
                OnPropertyChanged("Contacts");
            }
        }

        private FirmContact _selectedContact;
        public FirmContact SelectedContact
        {
            get { return _selectedContact; }
            set
            {
                _selectedContact = value;
                OnPropertyChanged("SelectedContact");
            }
        }
        #endregion

        #region Commands
        private ICommand _addContactCommand;
        public ICommand AddContactCommand
        {
            get
            {
                if (_addContactCommand == null)
                {
                    // A string command parameter becomes the new contact's phone; any other
                    // parameter leaves the phone null. The new contact is selected before it is
                    // added.
                    _addContactCommand = new RelayCommand(p =>
                    {
                        SelectedContact = new FirmContact { Phone = p as string };
                        Contacts.Add(SelectedContact);
                    });
                }
                return _addContactCommand;
            }
        }

        private ICommand _removeContactCommand;
        public ICommand RemoveContactCommand
        {
            get
            {
                if (_removeContactCommand == null)
                {
                    _removeContactCommand = new RelayCommand(p =>
                    {
                        // Without a selection the command does nothing.
                        if (SelectedContact != null)
                        {
                            Contacts.Remove(SelectedContact);
                            SelectedContact = null;
                        }
                    });
                }
                return _removeContactCommand;
            }
        }
        #endregion

        #region Validation
        protected override bool HasErrors
        {
            // Only the name is checked; contacts with empty phones are not errors.
            get { return string.IsNullOrEmpty(Name); }
        }

        protected override bool ValidateSave()
        {
            if (HasErrors)
            {
                // Raising the event here shows the message even when the name field was never
                // edited.
                InvokeErrorsChanged("Name");
                return false;
            }
            return base.ValidateSave();
        }

        protected override IEnumerable GetValidationText(string propertyName)
        {
            if (propertyName == "Name" && string.IsNullOrEmpty(Name))
            {
                return new List<string> { "Alan boş bırakılamaz!" };
            }
            return base.GetValidationText(propertyName);
        }

        public override bool ValuesChanged()
        {
            // Only phones are compared, in order. For example, the same phones in swapped order
            // count as a change, and a null stored list equals an empty copy.
            var phones = CurrentItem.Contacts == null ? new List<string>() : CurrentItem.Contacts.Select(c => c.Phone).ToList();
            return CurrentItem.Name != Name || !phones.SequenceEqual(Contacts.Select(c => c.Phone));
        }
        #endregion

        protected override void OnBeforeSave()
        {
            CurrentItem.Name = Name;
            // New FirmContact objects holding only Phone are stored, so the edit copies are not
            // shared with the saved item.
            CurrentItem.Contacts = Contacts.Select(c => new FirmContact { Phone = c.Phone }).ToList();
        }

        protected override void OnCurrentItemChanged()
        {
            base.OnCurrentItemChanged();
            // Setting Name through the property raises the change and error events for the loaded
            // value.
            Name = CurrentItem.Name;
            var contacts = CurrentItem.Contacts ?? new List<FirmContact>();
            // Contacts are copied, so edits stay apart from CurrentItem until OnBeforeSave; that
            // separation is what lets ValuesChanged see a difference.
            Contacts = new ObservableCollection<FirmContact>(contacts.Select(c => new FirmContact { Phone = c.Phone }));
            // The old selection belongs to the previous firm's copies, so it is cleared.
            SelectedContact = null;
        }
    }
}
