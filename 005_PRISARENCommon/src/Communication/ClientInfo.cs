/*
 * Per-client server state: the accepted socket, the buffer each read fills, and bytes left
 * unparsed between reads.
 */
using System;
using System.Net.Sockets;

namespace PRISAREN.Common.Communication
{
    public class ClientInfo
    {
        public Socket Client
        {
            get;
            set;
        }
        public byte[] Buffer
        {
            get;
            set;
        }
        public byte[] Data
        {
            get;
            set;
        }
    }
}
