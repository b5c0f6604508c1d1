/*
 * Tracks incremental parsing of a frame in Data: one leading byte, a 4-byte type-info length, the
 * type-info bytes, a 4-byte data length, then the data bytes. StartIndex marks the frame's first
 * byte and CurrentIndex how far parsing has got. Each CanLoad property is true only when parsing
 * stands at that field and Data already holds its last byte.
 */
namespace PRISAREN.Common.Communication.Requests
{
    public class ReceiveInfo
    {
        int _startIndex;
        public bool IsRequest { get; set; }
        public bool IsResponse { get { return !IsRequest; } set { IsRequest = !value; } }
        public bool TypeCanLoad { get { return StartIndex == CurrentIndex && Data.Length > StartIndex; } }
        public bool TypeLengthCanLoad { get { return StartIndex + 1 == CurrentIndex && Data.Length > StartIndex + 4; } }
        public bool TypeDataCanLoad { get { return StartIndex + 5 == CurrentIndex && Data.Length > StartIndex + 4 + TypeInfoLength; } }
        public bool DataLengthCanLoad { get { return StartIndex + 5 + TypeInfoLength == CurrentIndex && Data.Length > StartIndex + 8 + TypeInfoLength; } }
        /// <summary>
        /// Example: with TypeInfoLength 10 and DataLength 100, data starts at StartIndex+19 and
        /// needs Data.Length above StartIndex+118, a 119-byte frame.
        /// </summary>
        public bool RequestDataCanLoad { get { return StartIndex + 9 + TypeInfoLength == CurrentIndex && Data.Length > StartIndex + 8 + TypeInfoLength + DataLength; } }
        public int TypeInfoLength { get; set; }
        public string TypeData { get; set; }
        public int DataLength { get; set; }
        public int CurrentIndex { get; set; }
        public int StartIndex
        {
            get
            {
                return _startIndex;
            }

            // Parsing restarts at the new start with all parsed fields cleared: past a whole
            // message for the next one, or at 0 when the unparsed bytes are moved to the front.
            set
            {
                CurrentIndex = value;
                _startIndex = value;
                TypeInfoLength = 0;
                TypeData = null;
                DataLength = 0;
                RequestData = null;
            }
        }
        /// <summary>
        /// Bytes from the current frame start to the end of Data; 0 with no buffer.
        /// </summary>
        public int RemainingLength
        {
            get
            {
                if (Data != null)
                {
                    return Data.Length - StartIndex;
                }
                return 0;
            }
        }

        public string RequestData { get; set; }

        public byte[] Data { get; set; }
    }
}
