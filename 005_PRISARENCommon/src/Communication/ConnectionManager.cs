/*
 * Process-wide singleton that maps database names to Db objects. GetDbInstance creates a Db on
 * first request for a name and calls Start on every request. Close calls Stop on every Db. One
 * lock object guards both the singleton's creation and the dictionary.
 */
using System;
using System.Collections.Generic;

namespace PRISAREN.Common.Communication
{
    public class ConnectionManager
    {
        private static ConnectionManager _instance = null;
        /// <summary>
        /// Stays null until the first GetDbInstance with a non-empty name.
        /// </summary>
        private Dictionary<string, Db> _dbInstances;
        private ConnectionManager()
        {
        }

        private static object lockobject = new object();
        public static ConnectionManager GetInstance()
        {
            if (_instance == null)
            {
                lock (lockobject)
                {
                    if (_instance == null)
                    {
                        _instance = new ConnectionManager();
                    }
                }
            }
            return _instance;
        }

        /// <summary>
        /// Null or empty names return null. The first request for a name creates and starts its Db
        /// inside the lock, so concurrent first requests start it only once. A Db stopped by
        /// Close is started again. Names compare case-sensitively.
        /// </summary>
        public Db GetDbInstance(string databaseName) {
            if (String.IsNullOrEmpty(databaseName)) return null;
            if (_dbInstances == null) {
                lock (lockobject) {
                    if (_dbInstances == null) {
                        // The dictionary is filled and its first Db started before it is assigned,
                        // so the unlocked null check above never sees a half-built table.
                        var dbInstances = new Dictionary<string, Db>();
                        dbInstances[databaseName] = new Db();
                        dbInstances[databaseName].Start(databaseName);
                        _dbInstances = dbInstances;
                        return _dbInstances[databaseName];
                    }
                }
            }
            lock (lockobject) {
                if (!_dbInstances.ContainsKey(databaseName)) {
                    _dbInstances[databaseName] = new Db();
                }
                _dbInstances[databaseName].Start(databaseName);
                return _dbInstances[databaseName];
            }
        }

        /// <summary>
        /// Stopped Db objects stay in the table, so a later GetDbInstance restarts the same object.
        /// Close does nothing when no database has been requested.
        /// </summary>
        public void Close() {
            if (_dbInstances != null) {
                var databaseItems = _dbInstances;
                if (databaseItems != null)
                {
                    foreach (var item in databaseItems.Values)
                    {
                        item.Stop();
                    }
                }
            }
        }
    }
}
