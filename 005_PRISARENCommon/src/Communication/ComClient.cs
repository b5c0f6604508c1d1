/*
 * Client side of the frame protocol. Connect opens the TCP connection and starts an asynchronous
 * receive loop on the socket. Each callback joins the bytes left unparsed by earlier reads with
 * the new ones and decodes whole response frames through ComBase. It hands each response to
 * addResponses, which wakes the SendAndReceive caller waiting on that RequestId. The fields buffer
 * and receiveInfo carry data from one callback to the next.
 */
using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Communication.Response;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PRISAREN.Common.Communication
{
    public class ComClient: ComBase
    {
        public int Timeout
        {
            get {
                return _timeout;
            }
            set { _timeout = value; }
        }

        public void Connect()
        {
            // The loop stops once connected or after three tries, and SocketException is
            // swallowed. A failed connect therefore does not throw; callers read Connected to
            // learn the outcome.
            for (int i = 0; !Socket.Connected && i < 3; i++)
            {
                try
                {
                    Socket.Connect(IPEndPoint);
                    // The buffer is sized to the socket's receive buffer, and each read fills it
                    // from offset 0.
                    buffer = new byte[Socket.ReceiveBufferSize];
                    Socket.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, ReceiveCallBack, null);
                }
                catch (SocketException)
                {
                }
            }
        }

        /// <summary>
        /// Null when no answer comes within Timeout milliseconds.
        /// </summary>
        public T SendAndReceive<T>(RequestBase request, string methodName) where T : ResponseBase
        {
            return SendAndReceive<T>(request, methodName, this.Socket, Timeout);
        }

        /// <summary>
        /// Any socket error, or the server closing the connection, disconnects, which raises
        /// AfterDisconnected. Each whole response is handed to its waiting sender.
        /// </summary>
        private void ReceiveCallBack(IAsyncResult asyncResult)
        {
            SocketError error;
            var lenght = this.Socket.EndReceive(asyncResult, out error);
            if (error == SocketError.Success && lenght > 0) {
                byte[] data = null;
                int index = 0;
                // Bytes still unparsed from StartIndex onward go to the front of the new array.
                // For example, 5 leftover bytes and 100 received bytes give a 105-byte array, with
                // the new bytes copied from index 5.
                if (this.receiveInfo != null && this.receiveInfo.RemainingLength > 0)
                {
                    data = new byte[this.receiveInfo.RemainingLength + lenght];
                    Array.Copy(this.receiveInfo.Data, this.receiveInfo.StartIndex, data, 0, this.receiveInfo.RemainingLength);                    
                    index += this.receiveInfo.RemainingLength;
                }
                else {
                    data = new byte[lenght];
                }
                if (this.receiveInfo == null)
                {
                    this.receiveInfo = new ReceiveInfo();
                }
                Array.Copy(buffer, 0, data, index, lenght);
                this.receiveInfo.Data = data;
                // The unparsed prefix now starts the rebuilt array, so StartIndex goes back to 0.
                this.receiveInfo.StartIndex = 0;
                foreach (var response in this.DeserializeResponse(this.receiveInfo))
                {
                    addResponses(response);
                }
                // The next receive is armed only after this read is parsed, so reads are processed
                // one at a time and in order.
                Socket.BeginReceive(this.buffer, 0, this.buffer.Length, SocketFlags.None, ReceiveCallBack, null);
            }
            else
            {
                this.Disconnect();
            }
        }

        private byte[] buffer;
        /// <summary>
        /// Default wait of 10000 ms for SendAndReceive.
        /// </summary>
        private int _timeout = 10000;
        private ReceiveInfo receiveInfo;

    }
}
