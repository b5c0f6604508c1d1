// Stand-in for MaterialDesignThemes.Wpf.DialogHost (MaterialDesignThemes, not served here). Only what
// 003 and its XAML use: a plain WPF ContentControl that shows DialogContent over its Content while
// IsOpen, with the static OpenDialogCommand (parameter: the content to show) and CloseDialogCommand
// (closes the dialog on top, raised from inside the dialog). Its template is in 003's
// Themes/Generic.xaml.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MaterialDesignThemes.Wpf
{
    public class DialogHost : ContentControl
    {
        public static readonly RoutedCommand OpenDialogCommand = new RoutedCommand();
        public static readonly RoutedCommand CloseDialogCommand = new RoutedCommand();

        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(DialogHost), new FrameworkPropertyMetadata(false));
        public static readonly DependencyProperty DialogContentProperty = DependencyProperty.Register(nameof(DialogContent), typeof(object), typeof(DialogHost), new FrameworkPropertyMetadata(null));

        /// <summary>
        /// A dialog opened over an open one hides it; closing the top one shows the one below again.
        /// </summary>
        private readonly List<object> _dialogs = new List<object>();

        static DialogHost()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DialogHost), new FrameworkPropertyMetadata(typeof(DialogHost)));
            CommandManager.RegisterClassCommandBinding(typeof(DialogHost), new CommandBinding(OpenDialogCommand, (s, e) => ((DialogHost)s).Show(e.Parameter)));
            CommandManager.RegisterClassCommandBinding(typeof(DialogHost), new CommandBinding(CloseDialogCommand, (s, e) => ((DialogHost)s).Close()));
        }

        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }

        public object DialogContent
        {
            get { return GetValue(DialogContentProperty); }
            set { SetValue(DialogContentProperty, value); }
        }

        public void Show(object content)
        {
            _dialogs.Add(content);
            DialogContent = content;
            IsOpen = true;
        }

        public void Close()
        {
            if (_dialogs.Count > 0)
            {
                _dialogs.RemoveAt(_dialogs.Count - 1);
            }
            DialogContent = _dialogs.Count > 0 ? _dialogs[_dialogs.Count - 1] : null;
            IsOpen = _dialogs.Count > 0;
        }
    }
}
