/*
 * Holds one notification for a data-bound view: its message, type, time and an optional action,
 * plus display values derived from them. Type alone picks the title, icon name and background
 * colour. Message length decides whether a shortened text and a show-all option apply. Two lazily
 * built commands let the view run the attached action or expand the message, and expanding raises
 * change notifications for both visibility flags.
 */
using System;
using System.Windows.Input;

namespace ERP.Service.Framework
{
    public class Alert : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _showFullMessage = false;
        public string Message { get; set; }
        public string ShortMessage
        {
            get
            {
                if (ShowAllMessageVisible)
                {
                    // This is safe only because ShowAllMessageVisible requires more than 200
                    // characters; a 250-character message yields its first 200 characters plus
                    // three dots, 203 in all.
                    return $"{Message.Substring(0, 200)}...";
                }
                else
                {
                    return Message;
                }
            }
        }
        /// <summary>
        /// Any MessageType other than the three handled gives an empty string; IconText and
        /// Background follow the same mapping.
        /// </summary>
        public string Title => Type == MessageType.Information ? "Bilgilendirme" :
            Type == MessageType.Warning ? "Uyarı" :
            Type == MessageType.Error ? "Hata!" : "";

        public bool StayOpen { get; set; }

        public MessageType Type { get; set; }
        public DateTime Date { get; set; }
        public Action AlertAction { get; set; }
        public string IconText => Type == MessageType.Information ? "Information" :
            Type == MessageType.Warning ? "Alert" :
            Type == MessageType.Error ? "Bug" :
            "";
        public string Background => Type == MessageType.Information ? "Gray" :
            Type == MessageType.Warning ? "Goldenrod" :
            Type == MessageType.Error ? "DarkRed" :
            "";
        public string ActionText { get; set; }
        public bool ActionVisible => AlertAction != null;
        public bool ShowAllMessageVisible => !string.IsNullOrEmpty(Message) && Message.Length > 200;
        public bool ShowShortMessage => !ShowFullMessage;
        /// <summary>
        /// Mesajı tam olarak gösterilmesini ister.
        /// </summary>
        public bool ShowFullMessage
        {
            get
            {
                return _showFullMessage;
            }
            set
            {
                _showFullMessage = value;
                // ShowShortMessage is derived from this flag, so both names are raised; the event
                // fires on every set, even when the value is unchanged.
                OnPropertyChanged(nameof(ShowFullMessage));
                OnPropertyChanged(nameof(ShowShortMessage));
            }
        }

        private ICommand _actionCommand;
        public ICommand ActionCommand
        {
            get
            {
                if (_actionCommand == null)
                    _actionCommand = new RelayCommand(p =>
                    {
                        // AlertAction is read when the command runs, not when it is built, so an
                        // action assigned later is still invoked; a null action makes the command
                        // do nothing.
                        if (AlertAction != null)
                            AlertAction.Invoke();
                    });
                return _actionCommand;
            }
        }
        private ICommand _showAllCommand;
        public ICommand ShowAllCommand
        {
            get
            {
                if (_showAllCommand == null)
                    _showAllCommand = new RelayCommand(p =>
                    {
                        ShowFullMessage = true;
                    });
                return _showAllCommand;
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(property));
            }
        }
    }
}
