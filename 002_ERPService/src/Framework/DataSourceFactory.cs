/*
 * Process-wide lazy singleton that builds, connects and reconfigures a single ERPDataSource. The
 * factory instance and the data source are each created on first use, using double-checked locking
 * on a shared lock object. The data source takes DataBaseName (defaulting to "ERPDB"),
 * DBServerName and DBServerPort as they are at that moment. Later setter calls either change the
 * live configuration, reconnect it, or drop it so the next DataSource access rebuilds it. An empty
 * server name means local mode.
 */
using ERP.Model;
using System;

namespace ERP.Service.Framework
{
    public class DataSourceFactory
    {
        private static DataSourceFactory _instance;
        private static object _instanceLockObject = new object();

        public ERPDataSource _dataSource;
        private DataSourceFactory()
        {

        }
        /// <summary>
        /// The outer null test avoids taking the lock after creation, and the inner test stops two
        /// racing threads from both constructing an instance.
        /// </summary>
        public static DataSourceFactory GetInstance()
        {
            if (_instance == null)
            {
                lock (_instanceLockObject)
                {
                    if (_instance == null)
                    {
                        _instance = new DataSourceFactory();
                    }
                }
            }
            return _instance;
        }

        public ERPDataSource DataSource
        {
            get
            {
                if (_dataSource == null)
                {
                    lock (_instanceLockObject)
                    {
                        if (_dataSource == null)
                        {
                            // Settings assigned before the first access are used here. For
                            // example, with DBServerName null, IsLocal becomes true and Ip stays
                            // null.
                            _dataSource = new ERPDataSource(DataBaseName ?? "ERPDB");
                            _dataSource.Configuration.Ip = DBServerName;
                            _dataSource.Configuration.IsLocal = string.IsNullOrEmpty(DBServerName);
                            _dataSource.Configuration.Port = DBServerPort;
                            _dataSource.Connect();
                        }
                    }
                }
                return _dataSource;
            }
        }

        private string _dataBaseName;
        public string DataBaseName
        {
            get { return _dataBaseName; }
            set
            {
                _dataBaseName = value;
                // A null or empty name is rejected with an exception.
                if (string.IsNullOrEmpty(_dataBaseName))
                {
                    throw new Exception("Veritabanı adı boş olamaz");
                }
                if (_dataSource != null)
                {
                    // Only a different name drops the data source, and the next DataSource get
                    // then creates and connects one with the new name. Setting the same name keeps
                    // the existing connection.
                    if (_dataSource.Configuration.Name != _dataBaseName)
                    {
                        _dataSource = null;
                    }
                }
            }
        }
        private string _dBServerName;
        public string DBServerName
        {
            get { return _dBServerName; }
            set
            {
                _dBServerName = value;
                if (_dataSource != null)
                {
                    // Holds the previous IsLocal value: switching between local and server mode
                    // reconnects, and so does any server name (its address or port may be new).
                    var isLocalChanged = _dataSource.Configuration.IsLocal;
                    _dataSource.Configuration.Ip = value;
                    _dataSource.Configuration.IsLocal = string.IsNullOrEmpty(DBServerName);
                    // Local to server "db1" flips IsLocal from true to false and reconnects.
                    // Server to server stays non-local and reconnects. Null to empty stays local
                    // and does not reconnect.
                    if (isLocalChanged != _dataSource.Configuration.IsLocal || !_dataSource.Configuration.IsLocal)
                    {
                        _dataSource.ReConnect();
                        _dataSource.RefreshDataSets();
                    }
                }
            }
        }
        private int _dBServerPort;
        public int DBServerPort
        {
            get { return _dBServerPort; }
            set
            {
                _dBServerPort = value;
                if (_dataSource != null)
                {
                    // The port is updated on the live configuration without reconnecting; it takes
                    // effect when the server name is set next (DatabaseConfigurationService sets
                    // the port first).
                    _dataSource.Configuration.Port = value;
                }
            }
        }
    }
}
