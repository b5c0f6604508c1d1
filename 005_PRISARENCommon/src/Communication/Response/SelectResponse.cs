/*
 * Gathers a select's results as data strings, the newest update time seen and, optionally, the Ids
 * changed since the client's time.
 */
using PRISAREN.Common.Cahcing;
using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Operation;
using System.Collections.Generic;

namespace PRISAREN.Common.Communication.Response
{
    public class SelectResponse : CollectionResponseBase<SelectRequest>
    {
        List<string> _items;
        long _maxDbTime;
        public HashSet<int> ChangedItems { get; set; }

        public List<string> Items
        {
            get
            {
                if (_items == null)
                {
                    _items = new List<string>();
                }
                return _items;
            }
        }

        /// <summary>
        /// Only increases: setting 300 over 450 is ignored, so the value is the newest time of
        /// anything reported.
        /// </summary>
        public long MaxDbTime
        {
            get
            {
                return _maxDbTime;
            }
            set
            {
                if (value > _maxDbTime)
                {
                    _maxDbTime = value;
                }
            }
        }

        /// <summary>
        /// With a client time of 0 every item is kept; otherwise only items updated after that time
        /// are kept, e.g. items at 120 and 90 against 100 keep only the first.
        /// </summary>
        public override void AddItem(DataItem item)
        {
            if (Request.MaxDbTime == 0 || item.LastUpdateTime > Request.MaxDbTime)
            {
                Items.Add(item.Data);
                MaxDbTime = item.LastUpdateTime;
            }
        }

        public override bool RequestValid()
        {
            return Request != null;
        }
    }
}
