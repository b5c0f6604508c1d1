using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Framework.Attributes;
using System;
using System.Net;
using System.Net.Sockets;

namespace PRISAREN.Common.Communication
{
    /// <summary>
    /// Connected reports that Setup finished, since a listening socket never reports Connected
    /// itself.
    /// </summary>
    public class ComServer: ComBase
    {
        private bool _connected;
        public override bool Connected
        {
            get { return  _connected; }
        }
        /// <summary>
        /// Bind throws when the address is already taken; ComService uses that to fall back to
        /// client mode. _connected is set only after all three steps succeed.
        /// </summary>
        public void Setup()
        {
            Socket.Bind(IPEndPoint);
            Socket.Listen(0);
            Socket.BeginAccept(AcceptCallBack, null);
            _connected = true;
        }
        /// <summary>
        /// Accept errors are swallowed, and finally always re-arms accept so one failed client does
        /// not stop listening.
        /// </summary>
        private void AcceptCallBack(IAsyncResult asyncResult)
        {
            try
            {
                Socket clientSocket = Socket.EndAccept(asyncResult);
                var clientInfo = new ClientInfo()
                {
                    Client = clientSocket,
                    Buffer = new byte[clientSocket.ReceiveBufferSize],
                };
                clientSocket.BeginReceive(clientInfo.Buffer, 0, clientInfo.Buffer.Length, SocketFlags.None, ReceiveCallBack, clientInfo);
            }
            catch
            {
            }
            finally
            {
                this.Socket.BeginAccept(AcceptCallBack, null);
            }
        }

        /// <summary>
        /// On a receive error this client stops being read, and its socket is left as it is.
        /// </summary>
        private void ReceiveCallBack(IAsyncResult asyncResult)
        {
            ClientInfo clientInfo = (ClientInfo)asyncResult.AsyncState;
            SocketError error;
            var lenght = clientInfo.Client.EndReceive(asyncResult, out error);
            if (error != SocketError.Success)
            {
                return;
            }
            var data = new byte[lenght];
            Array.Copy(clientInfo.Buffer, data, lenght);
            // Unparsed text from earlier reads travels in clientInfo.Data between callbacks.
            var argumentData = clientInfo.Data;
            var requestList = DeserializeRequest<RequestBase>(data, ref argumentData);
            clientInfo.Data = argumentData;
            clientInfo.Client.BeginReceive(clientInfo.Buffer, 0, clientInfo.Buffer.Length,
                    SocketFlags.None, ReceiveCallBack, clientInfo);
        }
    }
}
