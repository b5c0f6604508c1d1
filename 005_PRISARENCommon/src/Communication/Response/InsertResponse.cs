/*
 * Collects the Ids of items an insert created, and AddItem skips null items. A request is valid
 * only with at least one data string, which CachingManager.AddItem checks before inserting.
 */
using PRISAREN.Common.Cahcing;
using PRISAREN.Common.Communication.Requests;
using System.Collections.Generic;

namespace PRISAREN.Common.Communication.Response
{
    public class InsertResponse : CollectionResponseBase<InsertRequest>
    {
        List<int> _insertedIdentities;
        public List<int> InsertedIdentities
        {
            get
            {
                if (_insertedIdentities == null)
                {
                    _insertedIdentities = new List<int>();
                }
                return _insertedIdentities;
            }
        }

        public override void AddItem(DataItem item)
        {
            if (item != null)
            {
                InsertedIdentities.Add(item.Id);
            }
        }

        public override bool RequestValid()
        {
            return Request != null && Request.Data != null && Request.Data.Length > 0;
        }
    }
}
