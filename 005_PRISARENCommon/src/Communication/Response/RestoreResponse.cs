/*
 * Restore answer whose timing travels only as Duration. EndTime's setter computes it in
 * milliseconds from StartTime, so set StartTime first; otherwise Duration is measured from the
 * default time.
 */
using Newtonsoft.Json;
using System;

namespace PRISAREN.Common.Communication.Response
{
    public class RestoreResponse: ResponseBase
    {
        [JsonIgnore]
        private DateTime _endTime;
        public double Duration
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
