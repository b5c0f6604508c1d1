/*
 * Base for responses built item by item. Subclasses take each item through AddItem and decide
 * through RequestValid whether the response can run. Of its own members only Duration is
 * serialized; the plan, context, times, Request and SearchRequest are local state. Set StartTime
 * before EndTime, because EndTime's setter derives Duration in milliseconds from both, so a start
 * 2 s before the end gives 2000.
 */
using PRISAREN.Common.Cahcing;
using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Operation;
using Newtonsoft.Json;
using System;

namespace PRISAREN.Common.Communication.Response
{
    public abstract class CollectionResponseBase : ResponseBase
    {
        #region Properties
        public double Duration { get; set; }
        [JsonIgnore]
        public OperationPlan Plan
        {
            get;
            set;
        }

        [JsonIgnore]
        public PlanContext ExecutionPlan
        {
            get;
            set;
        }
        [JsonIgnore]
        public DateTime StartTime { get; set; }
        [JsonIgnore]
        private DateTime _endTime;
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

        [JsonIgnore]
        public CollectionRequestBase Request
        {
            get;
            set;
        }

        [JsonIgnore]
        public SearchRequest SearchRequest
        {
            get;
            set;
        }
        #endregion

        #region Abstract Methods
        public abstract void AddItem(DataItem item);

        public abstract bool RequestValid();
        #endregion
    }
}
