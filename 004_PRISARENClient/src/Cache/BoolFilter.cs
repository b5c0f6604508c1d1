/*
 * A filter over a nullable boolean: setting Value raises the base change notification, the value
 * is written as "0" or "1" with the Boolean type, and ExecuteProperty tests a property value
 * against it.
 */
using PRISAREN.Common.Framework;
using System;

namespace PRISAREN.Client.Cache
{
    public class BoolFilter : FilterBase
    {

        public BoolFilter()
        {
            AddFieldSplitter = false;
        }


        private bool? _value;
        public bool? Value
        {
            get => _value;
            set
            {
                _value = value;
                OnValueChanged();
            }
        }
        public override bool HasValue => Value != null;

        protected override string GetValueString()
        {
            if (HasValue)
            {
                return Value.Value == false ? "0":"1";
            }

            return null;
        }

        protected override FieldDataType GetValueType()
        {
            return FieldDataType.Boolean;
        }

        /// <summary>
        /// Equal and NotEqual compare a bool property value with Value; any other filter type gives
        /// null, and a property value that is not a bool gives false.
        /// </summary>
        protected override bool? ExecuteProperty(object propertyValue)
        {
            if (propertyValue is bool)
            {
                if (this.FilterType == FilterType.Equal)
                {
                    var b = (bool)propertyValue;
                    return b == Value.Value;
                }
                else if (this.FilterType == FilterType.NotEqual)
                {
                    var b = (bool)propertyValue;
                    return b != Value.Value;
                }
                return null;
            }
            return false;
        }
    }
}
