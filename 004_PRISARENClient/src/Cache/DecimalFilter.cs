/*
 * Filters on a decimal field: the value string comes from JsonConvert, and ExecuteProperty tests a
 * property value locally with the comparison chosen by FilterType. Setting Value notifies the base
 * class through OnValueChanged.
 */
using PRISAREN.Common.Framework;
using Newtonsoft.Json;
using System;

namespace PRISAREN.Client.Cache
{
    public class DecimalFilter : FilterBase
    {
        Decimal? _value;

        public DecimalFilter()
            : base()
        {
            // The value string is not wrapped in field splitters.
            this.AddFieldSplitter = false;
        }
        public Decimal? Value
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
            return FieldDataType.Decimal;
        }
        /// <summary>
        /// A property value that is not a decimal gives false, including boxed int or double; a
        /// FilterType outside the six comparisons gives null. Example: LessAndEqual with Value 10
        /// accepts 10m and rejects 10.5m.
        /// </summary>
        protected override bool? ExecuteProperty(object propertyValue)
        {
            if (propertyValue is decimal)
            {
                switch (this.FilterType)
                {
                    case FilterType.Equal:
                        return (decimal)propertyValue == this.Value.Value;
                    case FilterType.NotEqual:
                        return (decimal)propertyValue != this.Value.Value;
                    case FilterType.Greater:
                        return (decimal)propertyValue > this.Value.Value;
                    case FilterType.Less:
                        return (decimal)propertyValue < this.Value.Value;
                    case FilterType.GreaterAndEqual:
                        return (decimal)propertyValue >= this.Value.Value;
                    case FilterType.LessAndEqual:
                        return (decimal)propertyValue <= this.Value.Value;
                    default:
                        return null;
                }
            }
            return false;
        }

    }
}
