/*
 * Filters on a DateTime field: the value string is the date serialized by JsonConvert, and
 * ExecuteProperty tests a property value locally with the comparison chosen by FilterType. Setting
 * Value notifies the base class through OnValueChanged.
 */
using PRISAREN.Common.Framework;
using Newtonsoft.Json;
using System;

namespace PRISAREN.Client.Cache
{
    public class DateTimeFilter : FilterBase
    {
        DateTime? _value;

        public DateTimeFilter()
            : base()
        {
            // The value string is not wrapped in field splitters; JsonConvert.ToString already
            // returns the date quoted.
            this.AddFieldSplitter = false;
        }
        public DateTime? Value
        {
            get
            {
                return this._value;
            }
            set
            {
                this._value = value;
                this.OnValueChanged();
            }
        }

        public override bool HasValue
        {
            get { return Value != null; }
        }
        protected override string GetValueString()
        {
            if (this.HasValue)
            {
                return JsonConvert.ToString(this.Value.Value);
            }
            return null;
        }

        protected override Common.Framework.FieldDataType GetValueType()
        {
            return FieldDataType.DateTime;
        }
        /// <summary>
        /// A property value that is not a DateTime gives false, and a FilterType outside the six
        /// comparisons gives null; for example Greater is true only when the property value is
        /// later than Value.
        /// </summary>
        protected override bool? ExecuteProperty(object propertyValue)
        {
            if (propertyValue is DateTime)
            {
                switch (this.FilterType)
                {
                    case FilterType.Equal:
                        return (DateTime)propertyValue == this.Value.Value;
                    case FilterType.NotEqual:
                        return (DateTime)propertyValue != this.Value.Value;
                    case FilterType.Greater:
                        return (DateTime)propertyValue > this.Value.Value;
                    case FilterType.Less:
                        return (DateTime)propertyValue < this.Value.Value;
                    case FilterType.GreaterAndEqual:
                        return (DateTime)propertyValue >= this.Value.Value;
                    case FilterType.LessAndEqual:
                        return (DateTime)propertyValue <= this.Value.Value;
                    default:
                        return null;
                }
            }
            return false;
        }
    }
}
