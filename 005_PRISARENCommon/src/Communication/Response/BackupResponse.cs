/*
 * Backup answer whose timing travels only as Duration. StartTime must be set before EndTime,
 * because EndTime's setter computes Duration in milliseconds. For example, an end 1.5 s after the
 * start gives 1500.
 */
using PRISAREN.Common.Communication.Requests;
using Newtonsoft.Json;
using System;

namespace PRISAREN.Common.Communication.Response
{
    public class BackupResponse: ResponseBase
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
