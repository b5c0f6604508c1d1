/*
 * Gives every service a shared base: a lazily fetched data source, a per-instance Guid identity,
 * the Client it works through, and permission checks keyed by the calling member's name. The close
 * and copy commands forward to an overridable hook and to Client.
 */
using ERP.Model.Framework;
using Newtonsoft.Json;
using System;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace ERP.Service.Framework
{
    public abstract class ServiceBase : ModelBase, IServiceBase
    {
        /// <summary>
        /// Shared by all services for rounding; OrderServiceBase rounds discounts and tax to it.
        /// </summary>
        public static int Decimalplaces = 2; 

        //DataSource
        protected ERPDataSource _dataSource;
        /// <summary>
        /// Fetched once from the factory and cached until ResetDataSource clears it, so the next
        /// read fetches it again.
        /// </summary>
        public ERPDataSource DataSource
        {
            get
            {
                if (_dataSource == null)
                {
                    _dataSource = DataSourceFactory.GetInstance().DataSource;
                }
                return _dataSource;
            }
        } 

        //Identity
        private Guid? _id;
        /// <summary>
        /// Generated on first read and then fixed for the instance's lifetime; OrderServiceBase
        /// passes it as ParentSeriviceId to link a child window.
        /// </summary>
        public Guid Id
        {
            get
            {
                if (!_id.HasValue)
                {
                    _id = Guid.NewGuid();
                }
                return _id.Value;
            }
        }

        public Guid ParentSeriviceId { get; set; }

        public ClientManagerBase Client
        {
            get;
            set;
        }

        public virtual AlertCollection AlertCollection => Client?.AlertCollection;

        /// <summary>
        /// Through CallerMemberName, calling this from a property getter checks permission for that
        /// property's name on the runtime type, so derived services get their own rules.
        /// </summary>
        protected bool ActionAllowed([CallerMemberName] string propertyName = null)
        {
            return Client.AuthenticationManager.ActionAllowed(GetType(), propertyName);
        }

        private ICommand _closeCommand;
        public ICommand CloseCommand
        {
            get
            {
                if (_closeCommand == null)
                {
                    _closeCommand = new RelayCommand((p) =>
                    {
                        Close();
                    });
                }
                return _closeCommand;
            }
        }

        private ICommand _copyTextCommand;
        public ICommand CopyTextCommand
        {
            get
            {
                if (_copyTextCommand == null)
                {
                    _copyTextCommand = new RelayCommand((p) =>
                    {
                        // The parameter is cast to string, so a parameter of any other type throws
                        // InvalidCastException.
                        Client.CopyText((string)p);
                    });
                }
                return _copyTextCommand;
            }
        }

        public virtual void ResetDataSource()
        {
            _dataSource = null;
        }

        protected virtual void Close()
        {

        }

        public Object FormReturnObject { get; set; }
    }
}
