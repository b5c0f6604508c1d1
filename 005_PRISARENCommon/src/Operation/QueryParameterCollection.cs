/*
 * Stores query parameters by name and hands out their values as Json.NET tokens. Load reads a JSON
 * array of parameter objects. AddParameter registers literal values under generated names @1, @2
 * and so on, taken from a per-instance counter. GetValue and GetValueLen look up a parameter by
 * name and return its array or scalar token and its element count.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;

namespace PRISAREN.Common.Operation
{
    public class QueryParameterCollection
    {
        #region "Variable & Const"
        Dictionary<string, QueryParameter> _items;

        int _counter;
        public const string ParameterPrefix = "@";
        #endregion

        #region "Methods"

        /// <summary>
        /// Parametre Sorgusalarını Belirten Metini Okur (JSON)
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public bool Load(string parameters)
        {
            
            // Null or empty text returns false. Text that is not a JSON array makes JArray.Parse
            // throw rather than return false. Array members that are not objects are skipped.
            if (!string.IsNullOrEmpty(parameters))
            {
                var arr = JArray.Parse(parameters);
                if (arr != null)
                {
                    foreach (JToken token in arr)
                    {
                        if(token is JObject)
                        {
                            QueryParameter p = new QueryParameter();

                            // Example: {"@ids": [1,2], "Array": "1"} gives Name "@ids", fills JArr
                            // and sets IsArray. The token kind decides whether JVal or JArr is
                            // filled, but IsArray comes only from the Array key, so an array value
                            // without it is read back through JVal. With several "@" keys the last
                            // one wins.
                            foreach (KeyValuePair<string, JToken> property in (JObject)token)
                            {
                                if (property.Key.StartsWith(ParameterPrefix))
                                {
                                    p.Name = property.Key;
                                    p.SetValue(property.Value);
                                }
                                else
                                {
                                    switch (property.Key)
                                    {
                                        case "Type":
                                            // Type must be numeric text, which is cast to the
                                            // enum; non-numeric text makes int.Parse throw. Keys
                                            // other than Type and Array without the prefix are
                                            // ignored.
                                            p.DataType = (Framework.FieldDataType)int.Parse(property.Value.ToString());
                                            break;
                                        case "Array":
                                            p.IsArray = property.Value.ToString() == "1";
                                            break;
                                    }
                                }
                            }

                            // An object with no "@" key arrives with a null Name, and the
                            // dictionary throws on a null key.
                            AddItem(p);
                        }
                    }
                    // Any parsed array returns true, including an empty one.
                    return true;
                }
            }
            return false;
        }

        Dictionary<string, QueryParameter> Items
        {      
            get
            {
                if(_items == null)
                {
                    _items = new Dictionary<string, QueryParameter>();
                }

                return _items;
            }
        }

        string GetName()
        {
            _counter++;

            return string.Format("{0}{1}", ParameterPrefix, _counter);
        }

        /// <summary>
        /// Var Olan Bir Paramete Koleksiyonu Ekler
        /// </summary>
        /// <param name="parameter"></param>
        public void AddItem(QueryParameter parameter)
        {
            // A parameter with an existing name replaces the earlier one.
            Items[parameter.Name] = parameter;
        }

        /// <summary>
        /// Belirtilen JToken'ı Parametre Olarak Ekler
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public string AddParameter(JToken value)
        {
            if(value is JValue)
            {
                return AddParameter(value as JValue);
            }
            else if (value is JArray)
            {
                return AddParameter(value as JArray);
            }
            return null;
        }

        /// <summary>
        /// Belirtilen JValue u Parametre Olarak Ekler
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public string AddParameter(JValue value)
        {
            // DataType and Value stay unset because the token is stored directly; IsArray stays
            // false.
            QueryParameter q = new QueryParameter()
            {
                Name = GetName(),
                JVal = value
            };

            AddItem(q);

            return q.Name;
        }

        /// <summary>
        /// Belirtilen JArray'ı Parametre Olarak Ekler
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public string AddParameter(JArray value)
        {
            QueryParameter q = new QueryParameter()
            {
                Name = GetName(),
                IsArray = true,
                JArr = value,
            };

            AddItem(q);

            return q.Name;
        }

        /// <summary>
        /// Mevcut Parametreyi Ismine Göre JToken Olarak Döndürür
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public JToken GetValue(string name)
        {
            if (Items.ContainsKey(name))
            {
                // Scalar parameters go through JVal, which may parse Value lazily if no token was
                // set.
                if (Items[name].IsArray)
                {
                    return Items[name].JArr;
                }
                else
                {
                    return Items[name].JVal;
                }
            }

            return null;
        }

        /// <summary>
        /// Mevcut Parametrenin İçerisindeki İşlem Sayısını Geri Döndürür
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public int GetValueLen(string name)
        {
            if (Items.ContainsKey(name))
            {
                if (Items[name].IsArray)
                {
                    // Example: ["a","b","c"] gives 3, a scalar gives 1 and an unknown name gives
                    // 0.
                    return Items[name].JArr.Count;
                }
                else
                {
                    return 1;
                }
            }

            return 0;
        }

        public override string ToString()
        {
            StringBuilder plan = new StringBuilder();
            plan.AppendLine("Parameters:");

            foreach (var item in Items)
            {
                plan.AppendLine(string.Format("{0}: {1}", item.Key, item.Value));
            }

            return plan.ToString();
        }
        #endregion
    }
}
