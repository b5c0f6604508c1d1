/*
 * Mutable data holder for one connection: an Id, its socket, database, pool, host and application
 * names, start and last-action times, a ConnectionState and a Timeout. It has no behaviour; its
 * fields are filled and read by whoever uses it.
 */
using System;
using System.Net.Sockets;

namespace PRISAREN.Common.Communication
{
    public class Connection
    {
        public Guid Id
        {
            get;
            set;
        }

        public Socket Client
        {
            get;
            set;
        }

        public string DatabaseName
        {
            get;
            set;
        }

        public string PoolName
        {
            get;
            set;
        }

        public string HostName
        {
            get;
            set;
        }

        public string ApplicationName
        {
            get;
            set;
        }

        public DateTime StartTime
        {
            get;
            set;
        }

        public DateTime LastActionTime
        {
            get;
            set;
        }

        public ConnectionState State
        {
            get;
            set;
        }

        public int Timeout
        {
            get;
            set;
        }
    }
}
