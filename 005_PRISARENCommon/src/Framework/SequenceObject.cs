/*
 * A named counter that hands out rising ids under a lock on itself. Each change sets Changed.
 * Write clears Changed and returns the value to store, or -1 when nothing has changed since the
 * last Write.
 */
using Newtonsoft.Json;

namespace PRISAREN.Common.Framework
{
    public class SequenceObject
    {
        #region Properties
        public int Id
        {
            get;
            set;
        }
        public string Name
        {
            get;
            set;
        }

        public long GetObjectId()
        {
            // Returns the value after incrementing, so a CurrentValue of 5 yields 6 and leaves 6.
            long result;
            lock (this) {
                result = CurrentValue;
                this.CurrentValue = result + 1;
                this.Changed = true;
                result = CurrentValue;
            }
            return result;
        }

        public int GetObjectIdInt()
        {
            return (int)GetObjectId();
        }

        public long CurrentValue
        {
            get;
            set;
        }

        /// <summary>
        /// Only moves the value forward, so a smaller newValue is ignored and Changed stays as it
        /// was.
        /// </summary>
        public void UpdateCurrentValue(long newValue)
        {
            lock (this)
            if (CurrentValue < newValue) { 
                CurrentValue = newValue;
                Changed = true;
            }
        }
        [JsonIgnore]
        public bool Changed
        {
            get;
            private set;
        }

        [JsonIgnore]
        internal int StartIndex
        {
            // Each sequence takes an 8-byte slot by Id: Id 1 starts at 0 and Id 3 at 16.
            get { return (this.Id - 1) * 8; }
        }
        #endregion
        public long Write()
        {
            if (!Changed) return -1;
            lock (this)
            {
                Changed = false;
                return CurrentValue;
            }
        }
    }
}
