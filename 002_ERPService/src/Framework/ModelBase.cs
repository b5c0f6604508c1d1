using System.ComponentModel;

namespace ERP.Service.Framework
{
    /// <summary>
    /// Base for bindable objects: raises PropertyChanged for a property name.
    /// </summary>
    public abstract class ModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
