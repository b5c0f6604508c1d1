using System.ComponentModel;

namespace ERP.Model.Framework
{
    /// <summary>
    /// Change notification for view models. OnPropertyChanged is public because services raise it
    /// on other instances too.
    /// </summary>
    public abstract class ModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
