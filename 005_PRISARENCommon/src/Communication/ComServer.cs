using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Framework;
using PRISAREN.Common.Framework.Attributes;
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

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
        /// client mode. _connected is set only after all three steps succeed. A [ServiceInstance]
        /// service is registered once, so every client and server of the process shares it.
        /// </summary>
        public void Setup()
        {
            TypeManager typeManager = TypeManager.GetInstance();
            Type serviceType = typeManager.LoadClass(ServiceName);
            if (serviceType.GetCustomAttribute<ServiceInstanceAttribute>() != null && typeManager.GetServiceInstance(serviceType) == null)
            {
                typeManager.AddServiceInstance(Activator.CreateInstance(serviceType));
            }
            Socket.Bind(IPEndPoint);
            Socket.Listen(0);
            Socket.BeginAccept(AcceptCallBack, null);
            _connected = true;
        }
        /// <summary>
        /// Accept errors are swallowed, and finally re-arms accept so one failed client does not
        /// stop listening. A listener closed or disposed meanwhile cannot be re-armed, and that
        /// error is swallowed too, as it would end the process on this pool thread.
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
                try
                {
                    this.Socket.BeginAccept(AcceptCallBack, null);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Each whole request is run and answered in turn. On a receive error, when the client
        /// has closed, or when its requests cannot be read or answered, this client's socket is
        /// closed.
        /// </summary>
        private void ReceiveCallBack(IAsyncResult asyncResult)
        {
            ClientInfo clientInfo = (ClientInfo)asyncResult.AsyncState;
            try
            {
                SocketError error;
                var lenght = clientInfo.Client.EndReceive(asyncResult, out error);
                if (error != SocketError.Success || lenght == 0)
                {
                    clientInfo.Client.Close();
                    return;
                }
                var data = new byte[lenght];
                Array.Copy(clientInfo.Buffer, data, lenght);
                // Unparsed bytes from earlier reads travel in clientInfo.Data between callbacks.
                var argumentData = clientInfo.Data;
                var requestList = DeserializeRequest<RequestBase>(data, ref argumentData);
                clientInfo.Data = argumentData;
                foreach (var request in requestList)
                {
                    clientInfo.Client.Send(Serialize(RunRequest(request, clientInfo.Client), null));
                }
                clientInfo.Client.BeginReceive(clientInfo.Buffer, 0, clientInfo.Buffer.Length,
                        SocketFlags.None, ReceiveCallBack, clientInfo);
            }
            catch (Exception)
            {
                clientInfo.Client.Close();
            }
        }
    }
}
