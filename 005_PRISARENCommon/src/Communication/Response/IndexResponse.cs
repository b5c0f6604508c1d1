/*
 * Index answer that serializes Valid and Duration. EndTime's setter derives Duration in
 * milliseconds from StartTime, so StartTime must be set first; an end 250 ms after the start gives
 * 250.
 */
using Newtonsoft.Json;
using System;

namespace PRISAREN.Common.Communication.Response
{
    public class IndexResponse: ResponseBase
    {
        [JsonIgnore]
        private DateTime _endTime;
        public double Duration
        {
            get;
            set;
        }
        public bool Valid
        {
            get;
            set;
        }
        [JsonIgnore]
        public DateTime StartTime
        {
            get;
            set;
        }
        [JsonIgnore]
        public DateTime EndTime
        {
            get { return _endTime; }
            set
            {
                _endTime = value;
                this.Duration = this.EndTime.Subtract(this.StartTime).TotalMilliseconds;
            }
        }
    }
}
