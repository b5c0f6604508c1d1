/*
 * Manages alerts in two stages: AlertItems holds alerts currently on show, and Items holds those
 * moved out of it, which Count reports. ShowAlert adds to the shown list, RemoveFromShown moves
 * one aged alert per call into Items, and Remove, Clear and the bound commands prune lists or
 * toggle visibility. List changes in ShowAlert, Remove and RemoveFromShown happen under a lock on
 * the instance, and change notifications are raised after the lock is released. Help text and help
 * visibility are kept alongside for the same view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.ComponentModel;

namespace ERP.Service.Framework
{
    public class AlertCollection : INotifyPropertyChanged
    {
        public AlertCollection(ClientManagerBase client)
        {
            Client = client;
        }

        private ObservableCollection<Alert> _alertItems;
        public ObservableCollection<Alert> AlertItems
        {
            get
            {
                if (_alertItems == null)
                    _alertItems = new ObservableCollection<Alert>();
                return _alertItems;
            }
        }
        /// <summary>
        /// This list holds alerts that have left the shown list; Count, Clear and AlertsIsVisible
        /// all use it, not AlertItems.
        /// </summary>
        private ObservableCollection<Alert> _items;
        public ObservableCollection<Alert> Items
        {
            get
            {
                if (_items == null)
                    _items = new ObservableCollection<Alert>();
                return _items;
            }
        }
        public ClientManagerBase Client { get; }
        /// <summary>
        /// Uyarının listede görülme süresi(Saniye)
        /// </summary>
        public int AlertDuration { get; set; }
        public int Count => Items.Count;
        private bool _helpIsVisible;
        public bool HelpIsVisible
        {
            get
            {
                return _helpIsVisible;
            }
            set
            {
                _helpIsVisible = value;
                OnPropertyChanged(nameof(HelpIsVisible));
            }
        }
        public bool ShowAlerts => AlertItems.Count > 0;
        private bool _alertsIsVisible;
        public bool AlertsIsVisible
        {
            get
            {
                // This reads false whenever Items is empty, even if the stored flag is true, so
                // bindings see false when there is nothing to list.
                return _alertsIsVisible && Count > 0;
            }
            set
            {
                _alertsIsVisible = value;
                OnPropertyChanged(nameof(AlertsIsVisible));
            }
        }
        private string _helpText;
        public string HelpText
        {
            get
            {
                return _helpText;
            }
            set
            {
                _helpText = value;
                OnPropertyChanged(nameof(HelpText));
            }
        }
        public void ShowAlert(string message, MessageType messageType, bool stayOpen = false, Action action = null, string actionText = null)
        {
            // The alert is stamped with Client.LocalNow, the same clock RemoveFromShown measures
            // its age against.
            ShowAlert(new Alert
            {
                Message = message,
                Type = messageType,
                Date = Client.LocalNow,
                StayOpen = stayOpen,
                AlertAction = action,
                ActionText = actionText
            });
        }
        public bool RemoveFromShown()
        {
            DateTime time = Client.LocalNow;
            lock (this)
            {
                // At most one alert moves per call: the first non-StayOpen alert older than
                // AlertDuration seconds. With AlertDuration 5 and Date 10:00:00, an alert
                // qualifies at 10:00:06 but not at exactly 10:00:05. StayOpen alerts never leave
                // this way.
                var alert = AlertItems.FirstOrDefault(a => !a.StayOpen && time.Subtract(a.Date).TotalSeconds > AlertDuration);
                // Returning false when nothing qualifies lets a caller loop until no expired
                // alerts remain on show.
                if (alert == null) return false;

                AlertItems.Remove(alert);
                Items.Add(alert);
            }
            // Notifications are raised outside the lock, so handlers run without holding it.
            CountChanged();
            return true;
        }
        public void ShowAlert(Alert alert)
        {
            lock (this)
            {
                AlertItems.Add(alert);
            }
            OnPropertyChanged(nameof(ShowAlerts));
        }
        public void Remove(Alert alert)
        {
            lock (this)
            {
                // Both lists are checked because an alert may be in either stage; an alert found
                // in neither is ignored.
                if (AlertItems.Contains(alert))
                    AlertItems.Remove(alert);
                if (Items.Contains(alert))
                    Items.Remove(alert);
            }
            OnPropertyChanged(nameof(Count));
            OnPropertyChanged(nameof(ShowAlerts));
            // AlertsIsVisible depends on Count, so it is raised here too, unlike in CountChanged.
            OnPropertyChanged(nameof(AlertsIsVisible));
        }
        public void CountChanged()
        {
            OnPropertyChanged(nameof(Count));
            OnPropertyChanged(nameof(ShowAlerts));
        }
        public void Clear()
        {
            // Only the history is emptied; alerts still on show stay in AlertItems, and ShowAlerts
            // is not raised.
            Items.Clear();
            OnPropertyChanged(nameof(Count));
        }
        private ICommand _removeCommand;
        public ICommand RemoveCommand
        {
            get
            {
                if (_removeCommand == null)
                {
                    _removeCommand = new RelayCommand(p =>
                     {
                         // Parameters that are not an Alert, including null, are ignored.
                         if (p is Alert)
                             Remove((Alert)p);
                     });
                }
                return _removeCommand;
            }
        }
        private ICommand _ClearAllCommand;
        public ICommand ClearAllCommand
        {
            get
            {
                if (_ClearAllCommand == null)
                {
                    _ClearAllCommand = new RelayCommand(p =>
                    {
                        Clear();
                    });
                }
                return _ClearAllCommand;
            }
        }
        private ICommand _closeAlertsCommand;
        public ICommand CloseAlertsCommand
        {
            get
            {
                if (_closeAlertsCommand == null)
                    _closeAlertsCommand = new RelayCommand(p =>
                    {
                        AlertsIsVisible = false;
                    });
                return _closeAlertsCommand;
            }
        }
        private ICommand _closeHelpCommand;
        public ICommand CloseHelpCommand
        {
            get
            {
                if (_closeHelpCommand == null)
                    _closeHelpCommand = new RelayCommand(p =>
                    {
                        HelpIsVisible = false;
                    });
                return _closeHelpCommand;
            }
        }
        private ICommand _openHelpCommand;
        public ICommand OpenHelpCommand
        {
            get
            {
                if (_openHelpCommand == null)
                    _openHelpCommand = new RelayCommand(p =>
                    {
                        // This toggles the help panel, while CloseHelpCommand only ever sets it to
                        // false.
                        HelpIsVisible = !HelpIsVisible;
                    });
                return _openHelpCommand;
            }
        }
        private ICommand _openAlertCommand;
        public ICommand OpenAlertCommand
        {
            get
            {
                if (_openAlertCommand == null)
                    _openAlertCommand = new RelayCommand(p =>
                     {
                         // The toggle reads the stored field rather than the property, since the
                         // property reads false on an empty history; with the field true and Count
                         // 0, this sets it to false.
                         AlertsIsVisible = !_alertsIsVisible;
                     });
                return _openAlertCommand;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(property));
        }
    }
}
