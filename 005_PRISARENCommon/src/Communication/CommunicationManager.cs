/*
 * Lazy process-wide singleton whose only member is GetInstance.
 */
using PRISAREN.Common.Framework;
using System;

namespace PRISAREN.Common.Communication
{
    public class CommunicationManager
    {
        private static CommunicationManager _instance;
        private CommunicationManager()
        {
        }

        public static CommunicationManager GetInstance()
        {
            if (_instance == null)
            {
                lock (_instanceLock)
                {
                    // The second check inside the lock ensures that two first callers racing past
                    // the outer check create only one instance.
                    if (_instance == null)
                    {
                        _instance = new CommunicationManager();
                    }
                }
            }
            return _instance;
        }

        private static Object _instanceLock = new Object();
    }
}
