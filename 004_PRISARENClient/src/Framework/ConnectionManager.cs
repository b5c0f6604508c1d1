/*
 * Keeps one process-wide manager that hands out a Db per database name, creating and starting each
 * Db on request and stopping all of them on Close. The singleton and the name-to-Db dictionary
 * share one lock object. The first GetDbInstance call builds the dictionary lazily, and Close sets
 * it back to null, so a later request builds a fresh dictionary.
 */
using System;
using System.Collections.Generic;
using PRISAREN.Common;
using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Communication;

namespace PRISAREN.Client.Framework
{
    public class ConnectionManager
    {
        private static ConnectionManager _instance;
        private Dictionary<string, Db> _dbInstances;

        private static Object lockobject = new Object();

        private ConnectionManager()
        {
        }

        /// <summary>
        /// Double-checked locking: the outer null test skips the lock once the instance exists, and
        /// the inner test stops two threads that both saw null from each creating an instance.
        /// </summary>
        public static ConnectionManager GetInstance()
        {
            if(_instance == null)
            {
                lock(lockobject)
                {
                    if (_instance == null)
                    {
                        _instance = new ConnectionManager();
                    }
                }
            }
            return _instance;
        }

        public static bool HasInstance()
        {
            return _instance != null;
        }

        public Db GetDbInstance(string databaseName)
        {
            // A null or empty name returns null without creating or starting anything.
            if (string.IsNullOrEmpty(databaseName))
            {
                return null;
            }
            if (_dbInstances == null)
            {
                lock (lockobject)
                {
                    if (_dbInstances == null)
                    {
                        var instances = new Dictionary<string, Db>()
                    { {databaseName, new Db()}};
                        instances[databaseName].Start(databaseName);
                        // The field is assigned only after the first entry has been added and
                        // started, so a thread that sees a non-null dictionary never finds it
                        // missing that entry.
                        _dbInstances = instances;

                        return _dbInstances[databaseName];
                    }

                }
            }
            // The lookup, start and add happen under the lock, so each name is started only once.
            // A Db stopped by DataSource.Close is started again.
            lock (lockobject)
            {
                Db db;
                if (!_dbInstances.TryGetValue(databaseName, out db))
                {
                    db = new Db();
                    _dbInstances.Add(databaseName, db);   
                }
                db.Start(databaseName);

                
            }
            return _dbInstances[databaseName];
        }

        public void Close()
        {
            if (_dbInstances != null)
            {
                // Every Db is stopped before the dictionary is dropped, so the next GetDbInstance
                // call creates and starts new Db objects.
                var instances = _dbInstances;
                if (instances != null)
                {
                    foreach (var db in instances.Values)
                    {
                        db.Stop();
                    }
                }
                _dbInstances = null;
            }
        }

    }
}
