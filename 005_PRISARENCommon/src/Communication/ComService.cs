/*
 * Chooses a role for this process on one IP and Port. Connect first tries to listen as a
 * ComServer; if Setup throws, for example because the port is already bound, it connects as a
 * ComClient instead. The client's AfterDisconnected is wired to ClientClosed, which drops the
 * client and calls Connect again, so the process may take over as server when the old server is
 * gone. UpdateConnectionInfo points IP at this host and resets both roles so the next Connect
 * starts fresh.
 */
using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Communication.Response;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PRISAREN.Common.Communication
{
    public class ComService
    {
        private int _timeout = 10000;
        private ComClient _client;
        private ComServer _server;
        private bool _isServer;
        private bool _isClient;
        private string _thisIP;
        /// <summary>
        /// Client and Server are built lazily from the current Port, IP and Timeout. Later changes
        /// to those take effect only after the object is reset to null.
        /// </summary>
        protected ComClient Client
        {
            get
            {
                if (_client == null)
                {
                    InitClient();
                }
                return _client;
            }
        }

        protected ComServer Server
        {
            get
            {
                if (_server == null)
                {
                    InitServer();
                }
                return _server;
            }
        }

        protected virtual void InitServer()
        {
            _server = new ComServer();
            _server.Port = this.Port;
            _server.IP = this.IP;
        }

        protected virtual void InitClient()
        {
            _client = new ComClient();
            _client.Port = this.Port;
            _client.IP = this.IP;
            _client.Timeout = this.Timeout;
            _client.AfterDisconnected = ClientClosed;
        }

        #region Properties
        public bool IsServer
        {
            get { return _isServer; }
        }
        public bool IsClient
        {
            get { return _isClient; }
        }
        /// <summary>
        /// Returns at once when either role is already held.
        /// </summary>
        public void Connect() {
            if (Connected) return;
            try
            {
                // A throw from Setup falls through to client mode. _isServer is set only when
                // Setup completes.
                Server.Setup();
                _isServer = Server.Connected;
            }
            catch (Exception e)
            {
                WriteFile(e.Message);
                // Client.Connect does not throw on failure, so _isClient records whether it
                // connected. OnAfterConnected runs even when neither role was reached.
                Client.Connect();
                _isClient = Client.Connected;
            }
            if (OnAfterConnected != null)
            {
                OnAfterConnected();
            }
        }
        public bool Connected
        {
            get { return IsServer || IsClient; }
        }

        public Action OnAfterConnected
        {
            get;
            set;
        }
        public int Port
        {
            get;
            set;
        }
        public string IP
        {
            get;
            set;
        }

        public int Timeout
        {
            get {
                return _timeout;
            }
            set { _timeout = value; }
        }

        /// <summary>
        /// Caches the first IPv4 address of the local host name. When there is none, null is
        /// returned and the lookup runs again on the next read.
        /// </summary>
        public string ThisIP {
            get {
                if (string.IsNullOrEmpty(_thisIP)) {
                    var hostAddress = Dns.GetHostAddresses(Dns.GetHostName());
                    if (hostAddress.Length > 0) {
                        var item = (from a in hostAddress
                                    where a.AddressFamily == AddressFamily.InterNetwork
                                    select a).FirstOrDefault();
                        if (item != null) {
                            _thisIP = item.ToString();
                        }
                    }
                }
                return _thisIP;
            }
        }
        #endregion

        /// <summary>
        /// Disposes and forgets both objects and clears both role flags, so the next Connect
        /// rebuilds them with the new IP.
        /// </summary>
        public void UpdateConnectionInfo() {
            IP = ThisIP;
            if (_client != null) {
                _client.Dispose();
                _client = null;
            }
            if (_server != null) { 
                _server.Dispose();
                _server = null;
            }
            _isServer = false;
            _isClient = false;
        }

        /// <summary>
        /// Sends only in client mode while connected. A failure that leaves the socket disconnected
        /// calls Disconnect, which raises AfterDisconnected and so ClientClosed. Any other failure
        /// is swallowed here.
        /// </summary>
        protected void Send(RequestBase request, string methodName)
        {
            if (this.IsClient && this.Client.Connected)
            {
                try
                {
                    Send(request, methodName, Client.Socket);
                }
                catch
                {
                    if (!Client.Connected)
                    {
                        Client.Disconnect();
                    }
                }
            }
        }

        /// <summary>
        /// Connect returns early unless both flags are false, so _isClient is cleared before the
        /// reconnect.
        /// </summary>
        protected virtual void ClientClosed() {
            this._client = null;
            _isClient = false;
            this.Connect();
        }
        /// <summary>
        /// Server is used only for its framing through Serialize. Reading it creates a ComServer
        /// when none exists. A disconnected socket is only logged, while a send failure is logged
        /// and thrown again.
        /// </summary>
        protected void Send(RequestBase request, string methodName, Socket client)
        {
            try
            {
                if (client.Connected)
                {
                    var data = Server.Serialize(request, methodName);
                    client.Send(data);
                }
                else
                {
                    WriteFile("Client not Connected");
                }
            }
            catch (Exception e)
            {
                WriteFile(e.Message);
                throw e;
            }
        }

        protected ResponseBase SendAndReceive(RequestBase request, Socket client)
        {
            return null;
        }
        /// <summary>
        /// Disposes whichever of client and server has been created.
        /// </summary>
        public void Dispose() {
            if (_client != null) {
                _client.Dispose();
            }
            if (_server != null) {
                _server.Dispose();
            }
        }
        protected void WriteFile(string message) { 
            
        }
    }
}
