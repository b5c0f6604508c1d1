/*
 * Wraps a JSON text and answers dot-separated property paths by streaming through the text with
 * JsonTextReader, caching each top-level property it resolves. Nested objects become child
 * JsonObjects and arrays become lists. A path continues into a child object and, across an array
 * of objects, collects the matching values from every element. Writes go to a JObject parsed on
 * the first write and reach Data only when GetData serializes it back.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace PRISAREN.Common.Framework
{
    public class JsonObject
    {
        /// <summary>
        /// Separator that GetProperyValue(string) uses to split a path such as a.b.c into segments.
        /// </summary>
        public static char PropertySplit = '.';
        /// <summary>
        /// Parsed form used only for writes; it is null until the indexer setter runs and again
        /// after GetData.
        /// </summary>
        private JObject item;

        private ConcurrentDictionary<string, object> _properties;

        public JsonObject(string data)
        {
            Data = data;
        }

        public string Data { get; private set; }

        public object this[string propertyName]
        {
            get { return GetProperyValue(propertyName); }
            // The value must already be a JToken, because it is cast directly. A cached entry is
            // replaced only if the name was cached before. Uncached names are still read from
            // Data, which keeps its old text until GetData.
            set
            {
                if (item == null)
                {
                    item = JObject.Parse(Data);
                }
                item[propertyName] = (JToken)value;
                if (Properties.ContainsKey(propertyName))
                    Properties[propertyName] = value;

            }
        }

        private ConcurrentDictionary<string, object> Properties
        {
            get
            {
                if (_properties == null)
                {
                    lock (this)
                    {
                        if (_properties == null)
                        {
                            _properties = new ConcurrentDictionary<string, object>();
                        }
                    }
                }
                return _properties;
            }
        }
        /// <summary>
        /// Converts only plain JValue results; objects, lists and missing paths give default(T).
        /// </summary>
        public T GetPropertyValue<T>(string propertyName)
        {
            var item = GetProperyValue(propertyName);
            if (item != null && item is JValue)
                return (item as JValue).ToObject<T>();
            return default(T);

        }

        public object GetProperyValue(string propertyName)
        {
            var splits = propertyName.Split(PropertySplit);
            return GetProperyValue(splits);
        }

        /// <summary>
        /// Reads propertylist[index] here and passes the rest of the path to the child object. For
        /// a list of objects, each element resolves the remaining segments, and their JValue or
        /// List&lt;JValue&gt; results are merged. For example, a.b over an array a of two objects
        /// that each hold b gives a two-item List&lt;JValue&gt;. A missing segment ends the walk
        /// with null.
        /// </summary>
        private object GetProperyValue(string[] propertylist, int index = 0)
        {

            object o = null;
            for (int i = index; i < propertylist.Length; i++)
            {
                o = ReadProperty(propertylist[i]);
                if (o == null)
                    break;
                if (i + 1 < propertylist.Length)
                {
                    if (o is JsonObject)
                    {
                        return (o as JsonObject).GetProperyValue(propertylist, i + 1);
                    }
                    else if (o is List<JsonObject>)
                    {
                        var values = new List<JValue>();
                        foreach (JsonObject innerItem in (o as List<JsonObject>))
                        {
                            var valueResult = innerItem.GetProperyValue(propertylist, i + 1);
                            if (valueResult is JValue)
                            {
                                values.Add((JValue)valueResult);
                            }
                            else if (valueResult is List<JValue>)

                                values.AddRange((List<JValue>)valueResult);

                        }
                        return values;
                    }
                }
            }
            return o;
        }



        /// <summary>
        /// Returns the cached result when there is one. Otherwise it reads tokens until one whose
        /// Path equals the name, which only a top-level property can match because a segment has no
        /// dot, and loads it as a JProperty. An object is cached as a JsonObject, an array as a
        /// list typed by its first element, and anything else as the raw JToken. Any exception,
        /// such as malformed JSON, and a name that is not found both return null.
        /// </summary>
        private object ReadProperty(string propertyName)
        {
            if (Properties.ContainsKey(propertyName))
                return Properties[propertyName];

            try
            {
                using (var textReader = new StringReader(Data))
                {
                    using (var jsonReader = new JsonTextReader(textReader))
                    {
                        while (jsonReader.Read())
                        {
                            if (jsonReader.Value != null)
                            {
                                if (jsonReader.Path == propertyName)
                                {
                                    var token = JToken.Load(jsonReader);
                                    if (token is JProperty)
                                    {
                                        var p = token as JProperty;
                                        if (p.Value.Type == JTokenType.Object)
                                        {
                                            var obj = new JsonObject(p.Value.ToString());
                                            Properties.TryAdd(propertyName, obj);
                                            return obj;
                                        }
                                        else if (p.Value.Type == JTokenType.Array)
                                        {
                                            // An empty array leaves obj null, and that null is
                                            // what gets cached and returned.
                                            IList obj=null;
                                            foreach (JToken item in (JArray)p.Value)
                                            {
                                                if (obj == null)
                                                {
                                                    if (item is JValue)
                                                        obj = new List<JValue>();
                                                    else
                                                        obj = new List<JsonObject>();
                                                }
                                                if (item is JValue)
                                                    obj.Add((JValue)item);
                                                else
                                                    obj.Add(new JsonObject(item.ToString()));
                                            }
                                            Properties.TryAdd(propertyName, obj);
                                            return obj;
                                        }

                                        Properties.TryAdd(propertyName, p.Value);

                                        return p.Value;
                                    }
                                }
                            }

                        }
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Writes pending edits into Data without indentation and drops the JObject, so the next
        /// write parses Data again.
        /// </summary>
        public string GetData()
        {
            if(item != null)
            {
                Data = item.ToString(Formatting.None);
                item = null;
            }
            return Data;
        }
    }
}
