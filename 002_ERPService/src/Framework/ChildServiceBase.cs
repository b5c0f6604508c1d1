/*
 * Base for services nested under a ServiceBase parent, giving subclasses the parent's data source
 * and a property-change event.
 */
using ERP.Model;
using System.ComponentModel;

namespace ERP.Service.Framework
{
    public abstract class ChildServiceBase : INotifyPropertyChanged
    {
        public ChildServiceBase(ServiceBase parent)
        {
            ParentService = parent;
        }

        /// <summary>
        /// Yields null rather than throwing when no parent was given.
        /// </summary>
        public ERPDataSource DataSource => ParentService?.DataSource;

        public ServiceBase ParentService { get; }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(property));
        }
    }
}
