/*
 * Counts updated items: AddItem applies the attached UpdateItem delegate with the request and
 * increments UpdateCount, so the delegate must be set first. The delegate is excluded from JSON.
 */
using PRISAREN.Common.Cahcing;
using PRISAREN.Common.Communication.Requests;
using Newtonsoft.Json;
using System;

namespace PRISAREN.Common.Communication.Response
{
    public class UpdateResponse : CollectionResponseBase<UpdateRequest>
    {
        public int UpdateCount { get; set; }
        [JsonIgnore]
        public Action<DataItem, UpdateRequest> UpdateItem { get; set; }

        public override void AddItem(DataItem item)
        {
            UpdateItem.Invoke(item, Request);
            UpdateCount++;
        }

        public override bool RequestValid()
        {
            return UpdateItem != null && !string.IsNullOrEmpty(Request.UpdatePart);
        }
    }
}
