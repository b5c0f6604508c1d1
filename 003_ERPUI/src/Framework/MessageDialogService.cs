/*
 * Holds the title, message and answer for a message box bound to a view. Title and Message raise
 * change notifications through the base class so bound views refresh. Each command is created
 * lazily, sets Result to Yes or No, then calls Client.CloseMessageBox.
 */
using ERP.Service.Framework;
using System.Windows;
using System.Windows.Input;

namespace ERP.UI.Framework
{
    public class MessageDialogService : ServiceBase
    {
        private string _title;
        private string _message;
        private ICommand _confirmCommand;
        private ICommand _rejectCommand;

        public string Title
        {
            get { return _title; }
            set { _title = value; OnPropertyChanged("Title"); }
        }
        public string Message
        {
            get { return _message; }
            set { _message = value; OnPropertyChanged("Message"); }
        }

        public ICommand ConfirmCommand
        {
            get
            {
                // Built on first read and cached, so every binding gets the same command instance.
                if (_confirmCommand == null)
                {
                    _confirmCommand = new RelayCommand(p =>
                    {
                        // Result is set before closing so code reading it once the box closes sees
                        // this choice.
                        this.Result = MessageBoxResult.Yes;
                        Client.CloseMessageBox();
                    });
                }
                return _confirmCommand;
            }
        }
        public ICommand RejectCommand
        {
            get
            {
                if (_rejectCommand == null)
                {
                    _rejectCommand = new RelayCommand(p =>
                    {
                        this.Result = MessageBoxResult.No;
                        Client.CloseMessageBox();
                    });
                }
                return _rejectCommand;
            }
        }

        /// <summary>
        /// Keeps its default value until a command runs, and nothing here resets it between uses.
        /// </summary>
        public MessageBoxResult Result { get; set; }
    }

}
