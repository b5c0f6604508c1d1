/*
 * Represents one named query parameter whose text Value becomes a typed Json.NET token on first
 * use. A scalar parameter parses Value by DataType into JVal. An array parameter parses Value as a
 * JSON array into JArr. Either token can also be set directly, and then Value is not read.
 * GetParameterType maps CLR types onto the same FieldDataType values and defaults to String.
 */
using PRISAREN.Common.Framework;
using PRISAREN.Common.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace PRISAREN.Common.Operation
{
    public class QueryParameter
    {
        #region "Variables"
        JValue _jValue;
        JArray _jArr;
        #endregion

        #region "Properties"

        /// <summary>
        /// Parametre Adı
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Parametre Veri Türü
        /// </summary>
        public FieldDataType DataType { get; set; }

        /// <summary>
        /// Parametre Değeri
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Parametrenin tek bir değer mi yoksa bir dizi ifadesi mi içerdiğini belirler.
        /// </summary>
        public bool IsArray { get; set; }

        /// <summary>
        /// Scalar JValue Variable
        /// </summary>
        public JValue JVal
        {
            get
            {
                // The parsed value is cached, so later changes to Value or DataType are not seen.
                // An array parameter returns whatever was stored, which stays null unless it was
                // set.
                if(_jValue == null && !IsArray)
                {
                    _jValue = GetValue();
                }
                return _jValue;
            }
            set
            {
                _jValue = value;
            }
        }

        /// <summary>
        /// Array JValue List
        /// </summary>
        public JArray JArr
        {
            get
            {
                if (_jArr == null && IsArray)
                {
                    // Value must be JSON array text such as [1,2,3]. The result is cached like
                    // JVal.
                    _jArr = JArray.Parse(Value);
                }
                return _jArr;
            }
            set
            {
                _jArr = value;
            }
        }
        #endregion

        #region "Methods"
        /// <summary>
        /// Parametre İçeriğini Belirtilen Veri Türüne Göre Geri Döndürür
        /// </summary>
        /// <returns></returns>
        public JValue GetValue()
        {
            // Typed cases deserialize Value as JSON, so DateTime, Char and Guid values need quoted
            // JSON text. Example: Value 42 with Intager yields a JValue holding the long 42.
            switch (DataType)
            {
                case FieldDataType.DateTime:
                    return new JValue(JsonConvert.DeserializeObject<DateTime>(Value));
                case FieldDataType.Long:
                    return new JValue(JsonConvert.DeserializeObject<long>(Value));
                case FieldDataType.Intager:
                    // The text is read as an int, so values outside the int range fail even though
                    // the result is stored as a long.
                    return new JValue((long)JsonConvert.DeserializeObject<int>(Value));
                case FieldDataType.Decimal:
                    return new JValue(JsonConvert.DeserializeObject<decimal>(Value));
                case FieldDataType.Char:
                    return new JValue(JsonConvert.DeserializeObject<char>(Value));
                case FieldDataType.String:
                    // String takes Value verbatim without JSON parsing, so any quotes in Value
                    // remain part of the string.
                    return JValue.CreateString(Value);
                case FieldDataType.Bool:
                    return new JValue(JsonConvert.DeserializeObject<bool>(Value));
                case FieldDataType.Guid:
                    return new JValue(JsonConvert.DeserializeObject<System.Guid>(Value));
                default:                    
                    // Any other type parses Value as a JSON token and casts it; text that parses
                    // to an object or array makes the cast throw.
                    return (JValue)JToken.Parse(Value);
            }
        }

        /// <summary>
        /// Parametre İçeriini Belirler
        /// </summary>
        /// <param name="value"></param>
        public void SetValue(JToken value)
        {
            if(value != null)
            {
                // Only JValue and JArray tokens are stored; objects and other tokens are ignored.
                // Setting a token does not change IsArray, and IsArray alone decides which getter
                // callers use.
                if(value is JValue)
                {
                    JVal = value as JValue;
                }
                else if(value is JArray)
                {
                    JArr = value as JArray;
                }
            }
        }

        public override string ToString()
        {
            if (IsArray)
            {
                return string.Format("{0} list {1}", JArr?.ToString(), JArr?.Type);
            }
            else
            {
                return string.Format("{0} - {1}", JVal?.ToString(), JVal?.Type);
            }
        }
        #endregion
    
        #region "Static Methods"

        /// <summary>
        /// Parametre İçeriğinin Belirtilen Type'a Göre Veri Türünü Geri Döndürür
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static FieldDataType GetParameterType(Type type)
        {
            // Matching is by exact type, so int? and any unlisted type fall through to String.
            if(type == typeof(string))
            {
                return FieldDataType.String;
            }
            else if(type == typeof(DateTime))
            {
                return FieldDataType.DateTime;
            }
            else if(type == typeof(long))
            {
                return FieldDataType.Long;
            }
            else if (type == typeof(int))
            {
                return FieldDataType.Intager;
            }
            else if (type == typeof(decimal))
            {
                return FieldDataType.Decimal;
            }
            else if (type == typeof(char))
            {
                return FieldDataType.Char;
            }
            else if (type == typeof(bool))
            {
                return FieldDataType.Bool;
            }
            else if (type == typeof(Guid))
            {
                return FieldDataType.Guid;
            }
            return FieldDataType.String;
        }

        #endregion
    }
}
