using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Communication.Response;
using PRISAREN.Common.Framework;
using PRISAREN.Common.Framework.Attributes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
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
        /// it. IPAddress.Parse throws on a null or malformed IP.
        /// </summary>
        protected IPEndPoint IPEndPoint
        {
            get
            {
                if (_iPEndPoint == null)
                {
                    _iPEndPoint = new IPEndPoint(IPAddress.Parse(IP), Port);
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

        #endregion
        #region public methods
        public const int BufferLenght = 1024;

        public byte[] Serialize(Object obj, string methodName)
        {
            string json = JsonConvert.SerializeObject(obj);
            return Encoding.UTF8.GetBytes(json);
        }
        public List<T> DeserializeRequest<T>(byte[] json, ref byte[] remainingData) where T : RequestBase
        {
            string strJson = Encoding.UTF8.GetString(json);
            if (remainingData != null)
            {
                strJson = string.Format("{0}{1}", remainingData, strJson);
            }
            return null;
        }

        /// <summary>
        /// Frame layout: 1 flag byte, int32 type-name length, UTF-8 type name, int32 data length,
        /// UTF-8 data. Type "A" with data "{}" takes 1+4+1+4+2 = 12 bytes. A field whose bytes have
        /// not all arrived stops the loop with CurrentIndex at that field, so parsing resumes there
        /// once more data is appended.
        /// </summary>
        public List<ResponseBase> DeserializeResponse(ReceiveInfo receiveInfo)
        {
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
                if (receiveInfo.TypeLengthCanLoad)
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
                TypeManager.GetInstance().LoadClass(receiveInfo.TypeData);
            }
            return null;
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
        /// Blocks until addResponses stores a response with this RequestId, or the socket
        /// disconnects. There is no time limit. Returns null on disconnect. A stored response of
        /// another type makes the cast throw.
        /// </summary>
        public T SendAndReceive<T>(RequestBase request, string methodName, Socket socket) where T : ResponseBase
        {
            byte[] jsonData = Serialize(request, methodName);
            socket.Send(jsonData);
            lock (ResponsesLockObject)
            {
                // PulseAll wakes every waiter for any response, so each one rechecks for its own
                // id.
                while (!Responses.ContainsKey(request.RequestId) && socket.Connected)
                {
                    Monitor.Wait(ResponsesLockObject);
                }
                if (Responses.ContainsKey(request.RequestId))
                    return (T)((Object)Responses[request.RequestId]);
                else
                    return null;
            }

        }

        protected void ExecuteRequest(System.Reflection.MethodInfo method, Object instance, RequestBase request,
            Socket client)
        {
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

        public ResponseBase RunRequest(RequestBase request, Socket client)
        {
            return null;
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
