/*
 * Collection response whose RequestValid accepts only a Request with a non-empty CollectionName.
 * It adds no serialized fields of its own.
 */
using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Communication.Response;
using System;

namespace PRISAREN.Common.Communication.Response
{
    public class ShrinkResponse: CollectionResponseBase
    {
        public override void AddItem(Cahcing.DataItem item)
        {
            throw new NotImplementedException();
        }

        public override bool RequestValid()
        {
            return this.Request != null && !String.IsNullOrEmpty(this.Request.CollectionName);
        }
    }
}
