using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Communication.Response;
using PRISAREN.Common.Framework;
using PRISAREN.Common.Framework.Attributes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace PRISAREN.Common.Communication
{
    /// <summary>
    /// Shared base for client and server: a lazily built TCP socket and a table of responses keyed
    /// by request id. Waiting senders sleep on ResponsesLockObject.
    /// </summary>
    public class ComBase: IDisposable
    {
        #region private fields
        private IPEndPoint _iPEndPoint;
        private Socket _socket;
        private object ResponsesLockObject = new object();
        #endregion
        #region Properties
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

        /// <summary>
        /// Built once from IP and Port. Later changes to either are ignored until Dispose clears
        /// it. IP is an address or a host name; a host name is taken at its first IPv4 address,
        /// as the socket is IPv4.
        /// </summary>
        protected IPEndPoint IPEndPoint
        {
            get
            {
                if (_iPEndPoint == null)
                {
                    _iPEndPoint = new IPEndPoint(Dns.GetHostAddresses(IP).First(a => a.AddressFamily == AddressFamily.InterNetwork), Port);
                }
                return _iPEndPoint;
            }
        }

        /// <summary>
        /// IPv4 TCP socket, created on first access. Disconnect closes it but keeps the reference.
        /// Only Dispose clears it, so a fresh socket is built on the next access.
        /// </summary>
        public Socket Socket
        {
            get
            {
                if (_socket == null)
                {
                    _socket = new Socket(AddressFamily.InterNetwork,
                    SocketType.Stream, ProtocolType.Tcp);
                }
                return _socket;
            }
        }

        public Action AfterDisconnected
        {
            get;
            set;
        }

        private Dictionary<Guid, ResponseBase> _responses;
        /// <summary>
        /// Created under the same lock that guards waits and inserts.
        /// </summary>
        protected Dictionary<Guid, ResponseBase> Responses {
            get {
                if (_responses == null) {
                    lock (ResponsesLockObject) {
                        if (_responses == null)
                        {
                           _responses = new Dictionary<Guid, ResponseBase>();
                        }
                    }
                }
                return _responses;
            }
        }

        public virtual bool Connected
        {
            get { return Socket.Connected; }
        }

        /// <summary>
        /// The service that runs the requests a server receives, as a TypeManager name.
        /// </summary>
        public string ServiceName
        {
            get;
            set;
        } = "PRISAREN.Common~PRISAREN.Common.Communication.DbService";

        #endregion
        #region public methods
        public const int BufferLenght = 1024;

        /// <summary>
        /// One frame as the readers expect it: the request flag, the TypeManager name of the
        /// object's type ("Assembly~Namespace.Type") and its JSON. A request carries methodName,
        /// the service method that runs it.
        /// </summary>
        public byte[] Serialize(Object obj, string methodName)
        {
            RequestBase request = obj as RequestBase;
            if (request != null)
            {
                request.MethodName = methodName;
            }
            byte[] type = Encoding.UTF8.GetBytes(obj.GetType().Assembly.GetName().Name + "~" + obj.GetType().FullName);
            byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(obj));
            List<byte> frame = new List<byte>();
            frame.Add(Convert.ToByte(request != null));
            frame.AddRange(BitConverter.GetBytes(type.Length));
            frame.AddRange(type);
            frame.AddRange(BitConverter.GetBytes(data.Length));
            frame.AddRange(data);
            return frame.ToArray();
        }

        /// <summary>
        /// The bytes left unparsed by the last read go ahead of the new ones; what is still
        /// unparsed afterwards goes back to remainingData.
        /// </summary>
        public List<T> DeserializeRequest<T>(byte[] json, ref byte[] remainingData) where T : RequestBase
        {
            if (remainingData != null)
            {
                json = remainingData.Concat(json).ToArray();
            }
            ReceiveInfo receiveInfo = new ReceiveInfo() { Data = json };
            List<T> result = DeserializeFrames(receiveInfo).OfType<T>().ToList();
            remainingData = receiveInfo.RemainingLength > 0 ? json.Skip(receiveInfo.StartIndex).ToArray() : null;
            return result;
        }

        public List<ResponseBase> DeserializeResponse(ReceiveInfo receiveInfo)
        {
            return DeserializeFrames(receiveInfo).OfType<ResponseBase>().ToList();
        }

        /// <summary>
        /// Frame layout: 1 flag byte, int32 type-name length, UTF-8 type name, int32 data length,
        /// UTF-8 data. Type "A" with data "{}" takes 1+4+1+4+2 = 12 bytes. Each whole frame gives
        /// the object of its type and moves StartIndex past it. A field whose bytes have not all
        /// arrived stops the loop with CurrentIndex at that field, and the frame is read again
        /// from StartIndex once more data is appended.
        /// </summary>
        private List<object> DeserializeFrames(ReceiveInfo receiveInfo)
        {
            List<object> result = new List<object>();
            while (receiveInfo.CurrentIndex < receiveInfo.Data.Length)
            {
                // The loop condition already guarantees this one byte exists.
                if (receiveInfo.TypeCanLoad)
                {
                    receiveInfo.IsRequest = Convert.ToBoolean(receiveInfo.Data[receiveInfo.CurrentIndex]);
                    receiveInfo.CurrentIndex += 1;
                }
                if (receiveInfo.TypeLengthCanLoad)
                {
                    if (!HasBytes(receiveInfo.Data, receiveInfo.CurrentIndex, 4)) break;
                    // BitConverter reads in host byte order, so both ends must share it.
                    receiveInfo.TypeInfoLength = BitConverter.ToInt32(receiveInfo.Data, receiveInfo.CurrentIndex);
                    receiveInfo.CurrentIndex += 4;
                }
                if (receiveInfo.TypeDataCanLoad)
                {
                    if (!HasBytes(receiveInfo.Data, receiveInfo.CurrentIndex, receiveInfo.TypeInfoLength)) break;
                    receiveInfo.TypeData = Encoding.UTF8.GetString(receiveInfo.Data, receiveInfo.CurrentIndex, receiveInfo.TypeInfoLength);
                    receiveInfo.CurrentIndex += receiveInfo.TypeInfoLength;
                }
                if (receiveInfo.DataLengthCanLoad)
                {
                    if (!HasBytes(receiveInfo.Data, receiveInfo.CurrentIndex, 4)) break;
                    receiveInfo.DataLength = BitConverter.ToInt32(receiveInfo.Data, receiveInfo.CurrentIndex);
                    receiveInfo.CurrentIndex += 4;
                }
                if (receiveInfo.RequestDataCanLoad)
                {
                    if (!HasBytes(receiveInfo.Data, receiveInfo.CurrentIndex, receiveInfo.DataLength)) break;
                    receiveInfo.RequestData = Encoding.UTF8.GetString(receiveInfo.Data, receiveInfo.CurrentIndex, receiveInfo.DataLength);
                    receiveInfo.CurrentIndex += receiveInfo.DataLength;
                }
                if (receiveInfo.RequestData == null) break;
                result.Add(JsonConvert.DeserializeObject(receiveInfo.RequestData, TypeManager.GetInstance().LoadClass(receiveInfo.TypeData)));
                receiveInfo.StartIndex = receiveInfo.CurrentIndex;
            }
            return result;
        }

        /// <summary>
        /// True when count bytes remain from index. Written as index &lt;= Length - count so index
        /// + count cannot overflow. Length 10, index 6: count 4 is true, count 5 is false.
        /// </summary>
        private static bool HasBytes(byte[] data, int index, int count)
        {
            return data != null && count >= 0 && index >= 0 && index <= data.Length - count;
        }

        /// <summary>
        /// Splits concatenated JSON objects by brace depth. "{a}{b}{c" gives "{a}" and "{b}", with
        /// "{c" left in remainingData. Null or empty input returns null.
        /// </summary>
        private List<string> GetRequestList(string data, ref string remainingData)
        {
            remainingData = null;
            if (!string.IsNullOrEmpty(data)) {
                List<string> result = new List<string>();
                int type = 0;
                int start = 0;
                for (int i = 0; i< data.Length; i++) {
                    if (type == 0) start = i;
                    if (data[i] == '{') type ++;
                    if (data[i] == '}') type --;
                    if (type == 0 && start < i) {
                        result.Add(data.Substring(start, (i+1)-start));
                    }
                }
                if (type > 0) {
                    remainingData = data.Substring(start);
                }
                return result;
            }
            return null;
        }
        public Object Deserialize(byte[] json)
        {
            return JsonConvert.DeserializeObject(Encoding.UTF8.GetString(json));
        }

        /// <summary>
        /// Blocks until addResponses stores a response with this RequestId, the socket
        /// disconnects or timeout milliseconds pass; the last two return null. The response is
        /// taken out of the table. A stored response of another type makes the cast throw.
        /// </summary>
        public T SendAndReceive<T>(RequestBase request, string methodName, Socket socket, int timeout) where T : ResponseBase
        {
            byte[] jsonData = Serialize(request, methodName);
            socket.Send(jsonData);
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            lock (ResponsesLockObject)
            {
                // PulseAll wakes every waiter for any response, so each one rechecks for its own
                // id.
                while (!Responses.ContainsKey(request.RequestId) && socket.Connected && DateTime.Now < end)
                {
                    Monitor.Wait(ResponsesLockObject, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds));
                }
                ResponseBase response;
                if (Responses.Remove(request.RequestId, out response))
                    return (T)((Object)response);
                else
                    return null;
            }

        }

        /// <summary>
        /// Runs the [ServiceMethod] with the request, and the client socket too when IncludeSocket
        /// is set. An exception in the method gives a response of the method's type with status
        /// Error and the exception's message.
        /// </summary>
        protected ResponseBase ExecuteRequest(System.Reflection.MethodInfo method, Object instance, RequestBase request,
            Socket client)
        {
            ServiceMethodAttribute attribute = method.GetCustomAttribute<ServiceMethodAttribute>();
            try
            {
                return (ResponseBase)method.Invoke(instance, attribute.IncludeSocket ? new object[] { request, client } : new object[] { request });
            }
            catch (TargetInvocationException ex)
            {
                ResponseBase response = (ResponseBase)Activator.CreateInstance(method.ReturnType);
                response.Status = ResponseStatus.Error;
                response.ErrorMessage = ex.InnerException.Message;
                return response;
            }
        }

        /// <summary>
        /// Null responses and Guid.Empty ids are ignored. A repeated id overwrites the earlier
        /// response.
        /// </summary>
        protected void addResponses(ResponseBase response)
        {
            if (response != null && response.RequestId != Guid.Empty)
            {
                lock (ResponsesLockObject)
                {
                    Responses[response.RequestId] = response;
                    Monitor.PulseAll(ResponsesLockObject);
                }
            }
        }

        /// <summary>
        /// Runs the request on the method of the ServiceName service that it names, and answers
        /// under its RequestId.
        /// </summary>
        public ResponseBase RunRequest(RequestBase request, Socket client)
        {
            TypeManager typeManager = TypeManager.GetInstance();
            ResponseBase response = ExecuteRequest(typeManager.GetServiceMethod(ServiceName, request.MethodName),
                typeManager.GetService(ServiceName), request, client);
            response.RequestId = request.RequestId;
            return response;
        }

        /// <summary>
        /// Close errors are swallowed. Waiters are still pulsed so they see Connected false, and
        /// AfterDisconnected still fires.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                Socket.Close();
            }
            catch
            {

            }
            finally
            {
                lock (ResponsesLockObject) {
                    Monitor.PulseAll(ResponsesLockObject);
                }
                if (AfterDisconnected != null) AfterDisconnected();
            }
        }

        /// <summary>
        /// Clears socket and endpoint so the next access rebuilds them from the current IP and
        /// Port. Waiters are not pulsed and AfterDisconnected is not raised.
        /// </summary>
        public void Dispose()
        {
            if (_socket != null)
            {
                _socket.Close();
                _socket = null;
            }
            if (_iPEndPoint != null) {
                _iPEndPoint = null;
            }
        }
        #endregion
    }

}
