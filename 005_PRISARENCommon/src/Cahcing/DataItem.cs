/*
 * Holds one stored record: its id, its place in storage (start offset, used length and spare
 * allocation) and its JSON text, loaded lazily from DataSource bytes or from storage and parsed
 * into a JsonObject on demand. A pending change lives in the attached TransactionItem, which keeps
 * the new text and object next to the before image. Index key reads prefer the transaction copy,
 * and SetDataFromTransaction copies one image back on commit or rollback.
 */
using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Configuration;
using PRISAREN.Common.Framework;
using PRISAREN.Common.Locking;
using PRISAREN.Common.Operation;
using PRISAREN.Common.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PRISAREN.Common.Cahcing
{
    public class DataItem
    {
        /// <summary>
        /// When false, the next read of Data refills the text from DataSource or storage; setting
        /// it false forces that reload.
        /// </summary>
        [JsonIgnore]
        internal bool DataLoaded = true;
        [JsonIgnore]
        private long _lastUpdateTime;

        public int Id { get; set; }

        public int HeaderIndex { get; set; }

        public long StartIndex { get; set; }

        public int Lenght { get; set; }

        public int AllocationLenght { get; set; }

        public long LastUpdateTime { get { return _lastUpdateTime; } set { _lastUpdateTime = value; } }

        public bool Deleted { get; set; }

        /// <summary>
        /// End of the reserved region; e.g. StartIndex 100, Lenght 40 and AllocationLenght 10 give
        /// 150.
        /// </summary>
        [JsonIgnore]
        public long EndIndex { get { return StartIndex + Lenght + AllocationLenght; } }

        [JsonIgnore]
        public StorageItem Storage { get; set; }

        [JsonIgnore]
        private string _data;

        [JsonIgnore]
        private JsonObject _jsonObject;

        /// <summary>
        /// The getter decodes DataSource as UTF-8 when present, otherwise asks Storage.LoadItem to
        /// fill the item. The setter drops the parsed object so JsonObject reparses the new text.
        /// </summary>
        [JsonIgnore]
        public string Data
        {
            get
            {
                if (!DataLoaded)
                {
                    if (DataSource != null)
                        _data = Encoding.UTF8.GetString(DataSource);
                    else
                        Storage.LoadItem(this);
                    DataLoaded = true;
                }
                return _data;
            }
            set
            {
                _data = value;
                _jsonObject = null;
            }
        }

        [JsonIgnore]
        public byte[] DataSource { get; set; }

        /// <summary>
        /// Parsed once from Data and cached; null when the text is null or empty. The Data setter
        /// and ClearObjects clear the cache, and SetDataFromTransaction sets it directly.
        /// </summary>
        [JsonIgnore]
        public JsonObject JsonObject
        {
            get
            {
                if (!string.IsNullOrEmpty(Data) && _jsonObject == null)
                {
                    _jsonObject = new JsonObject(Data);
                }
                return _jsonObject;
            }
        }

        [JsonIgnore]
        private TransactionItem _transaction;

        [JsonIgnore]
        public TransactionItem Transaction
        {
            get { return _transaction; }
            set
            {
                // Assigning a new item while one is set makes the old one its Parent; assigning
                // null just clears it.
                if (_transaction != null && value != null)
                    value.Parent = _transaction;
                _transaction = value;
            }
        }

        /// <summary>
        /// Does nothing without a transaction or a Commit delegate; the Delete items built by
        /// RecoverIndexes set no delegate.
        /// </summary>
        internal void Commit()
        {
            if (Transaction != null && Transaction.Commit != null)
                Transaction.Commit(this, true);
        }

        internal void Rollback()
        {
            if (Transaction != null && Transaction.Commit != null)
            {
                // Flagged before the callback so SetDataFromTransaction restores the before image.
                Transaction.Rollback = true;
                Transaction.Commit(this, false);
            }
        }

        public void ClearObjects()
        {
            _jsonObject = null;
        }

        /// <summary>
        /// The pending copy is shown only to the transaction that owns it; any other caller, or a
        /// change without a transaction id, sees the committed object.
        /// </summary>
        internal JsonObject GetJObject(Guid? transactionId)
        {
            if (Transaction != null && Transaction.TransactionId != null && Transaction.TransactionId == transactionId)
                return Transaction.JsonObject;
            return JsonObject;
        }

        /// <summary>
        /// A pending delete is visible only to its own transaction; others see the committed
        /// Deleted flag.
        /// </summary>
        internal bool IsDeleted(Guid? transactionId)
        {
            if (Transaction != null && Transaction.TransactionId != null && Transaction.TransactionId == transactionId)
                return Transaction.Type == TransactionType.Delete;
            return Deleted;
        }

        /// <summary>
        /// True when new content no longer fits the reserved region; e.g. Lenght 40 plus
        /// AllocationLenght 10 fits up to 50 bytes, so 51 returns true.
        /// </summary>
        public bool StorageChanged(int lenght)
        {
            return lenght > (Lenght + AllocationLenght);
        }

        /// <summary>
        /// Spare space is the length divided by allocationRate using integer division; e.g. 100
        /// bytes at rate 4 reserve 25 more. A null array changes nothing, and a zero rate throws
        /// DivideByZeroException.
        /// </summary>
        public void SetLenght(byte[] currentData, int allocationRate)
        {
            if (currentData != null)
            {
                Lenght = currentData.Length;
                AllocationLenght = Lenght / allocationRate;
            }
        }

        /// <summary>
        /// Fits new content into the existing region by moving the difference into spare space;
        /// e.g. 40 + 10 with a new length of 45 becomes 45 + 5 and returns true, while 51 returns
        /// false and changes nothing.
        /// </summary>
        public bool UpdateLenght(int lenght)
        {
            var maxLenght = (Lenght + AllocationLenght);
            if (maxLenght >= lenght)
            {
                Lenght = lenght;
                AllocationLenght = maxLenght - lenght;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Collects key bytes for a field name that may be a dotted path. Each step but the last
        /// follows objects or lists of objects, fanning out over lists; the last step takes one
        /// value or each value of an array. E.g. for a.b, with a held as a list of two objects each
        /// holding b, both values are returned. Null item, field or empty name give null.
        /// </summary>
        private List<byte[]> GetValue(IndexKeyField field, JsonObject item)
        {
            if (item != null && field != null && !string.IsNullOrEmpty(field.FieldName))
            {
                var properties = field.FieldName.Split('.');
                if (properties != null)
                {
                    List<byte[]> values = new List<byte[]>();
                    if (properties.Length > 1)
                    {
                        List<JsonObject> jsonObjs = new List<JsonObject>() { item };
                        for (int i = 0; i < properties.Length; i++)
                        {
                            if (i < properties.Length - 1)
                            {
                                List<JsonObject> nextJsonObjs = new List<JsonObject>();
                                foreach (var jo in jsonObjs)
                                {
                                    var currentToken = jo[properties[i]];
                                    if (currentToken != null)
                                    {
                                        if (currentToken is JsonObject)
                                            nextJsonObjs.Add((JsonObject)currentToken);
                                        else if (currentToken is IList<JsonObject>)
                                            foreach (var innerJson in ((IList<JsonObject>)currentToken))
                                                if (innerJson != null)
                                                    nextJsonObjs.Add(innerJson);
                                    }
                                }
                                jsonObjs = nextJsonObjs;
                            }
                            else
                            {
                                foreach (var jo in jsonObjs)
                                {
                                    var currentToken = jo[properties[i]];
                                    if (currentToken != null)
                                    {
                                        if (currentToken is JValue)
                                            values.Add(field.GetValue((JValue)currentToken));
                                        else if (currentToken is JArray)
                                            foreach (JValue jv in (JArray)currentToken)
                                                if (jv != null)
                                                    values.Add(field.GetValue(jv));
                                    }
                                }
                            }

                        }
                    }
                    else
                    {
                        // A name without dots reads the property directly: a single value, or each
                        // non-null value when it is held as a list of values.
                        var property = item[properties[0]];
                        if (property != null && property is JValue)
                            values.Add(field.GetValue((JValue)property));
                        else if (property is IList<JValue>)
                            foreach (JValue jv in (IList<JValue>)property)
                                if (jv != null)
                                    values.Add(field.GetValue(jv));
                    }
                    return values;
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Keys come from the pending transaction copy when there is one, otherwise from the
        /// committed object.
        /// </summary>
        public List<byte[]> GetValue(IndexKeyField field)
        {
            return GetValue(field, Transaction != null ? Transaction.JsonObject : JsonObject);
        }

        /// <summary>
        /// Keys from the before image; returns null when there is no transaction or no before
        /// image.
        /// </summary>
        public List<byte[]> GetExValue(IndexKeyField field)
        {
            return GetValue(field, Transaction?.ExJsonObject);
        }

        /// <summary>
        /// Expects Transaction to be set already. It saves the current state as the before image,
        /// then either merges the properties of updateData (dotted names into nested objects) into
        /// the transaction copy or replaces it outright.
        /// </summary>
        public bool Update(string updateData, bool replace)
        {
            // Returns false and changes nothing when the item has no parsed content, e.g. empty
            // text.
            if (JsonObject != null)
            {
                Transaction.ExJsonObject = JsonObject;
                Transaction.ExData = Data;

                if (!replace)
                {
                    JObject jItem = JObject.Parse(updateData);
                    // Merged into a fresh JObject, so Transaction.JsonObject is untouched until
                    // the merged result is reparsed below.
                    JObject current = JObject.Parse(Transaction.JsonObject.GetData());
                    foreach (var p in jItem.Properties())
                        UpdateProperty(p, current);
                    // Serialized without indentation, then reparsed, so the transaction's Data and
                    // JsonObject hold the same content.
                    Transaction.Data = current.ToString(Formatting.None);
                    Transaction.JsonObject = new JsonObject(Transaction.Data);
                }
                else
                {
                    Transaction.Data = updateData;
                    Transaction.JsonObject = new JsonObject(Transaction.Data);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes straight to the field, keeping the edited parsed object cached instead of
        /// clearing it as the Data setter would.
        /// </summary>
        public void UpdateFromJsonObject()
        {
            _data = JsonObject.GetData();
        }

        /// <summary>
        /// Requires Transaction to be set. It takes the before image when Rollback is flagged,
        /// otherwise the new image, and sets text and parsed object together so the cache matches
        /// the text.
        /// </summary>
        public void SetDataFromTransaction()
        {
            if (Transaction.Rollback)
            {
                _data = Transaction.ExData;
                _jsonObject = Transaction.ExJsonObject;
            }
            else
            {
                _data = Transaction.Data;
                _jsonObject = Transaction.JsonObject;
            }
        }

        /// <summary>
        /// Walks the split name, replacing any step that is missing or not an object with a new
        /// empty object, then sets the last part; e.g. a name split into address and city over
        /// {"address": 5} yields {"address": {"city": value}}.
        /// </summary>
        private void UpdateProperty(JProperty property, JObject currentObject)
        {
            var propertyNames = property.Name.Split(QueryOperation.PropertySplit);
            for (int i = 0; i < propertyNames.Length - 1; i++)
            {
                if (!(currentObject[propertyNames[i]] is JObject))
                    currentObject[propertyNames[i]] = new JObject();
                currentObject = (JObject)currentObject[propertyNames[i]];
            }
            currentObject[propertyNames.Last()] = property.Value;
        }
    }
}
