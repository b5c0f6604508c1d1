/*
 * Holds one enum-typed filter value and raises OnValueChanged on each set. It gives FilterBase the
 * value as text, an integer data type, and an in-memory match for Equal and NotEqual.
 */
using PRISAREN.Common.Framework;
using System;

namespace PRISAREN.Client.Cache
{
    /// <summary>
    /// Enum filter; the value goes out as the enum's number, as enums are stored. A value equal to
    /// EmptyValue means no filter.
    /// </summary>
    public class EnumFilter<T> : FilterBase
    {
        private T _value;

        public EnumFilter()
        {
            AddFieldSplitter = false;
        }

        public T Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
                OnValueChanged();
            }
        }

        public T EmptyValue { get; set; }

        public override bool HasValue
        {
            // For an enum T the null check always passes, so EmptyValue alone decides; left at
            // default(T), the member numbered 0 counts as no filter.
            get { return Value != null && !Value.Equals(EmptyValue); }
        }

        protected override string GetValueString()
        {
            if (HasValue)
            {
                return Convert.ToInt32(Value).ToString();
            }
            return null;
        }

        protected override FieldDataType GetValueType()
        {
            return FieldDataType.Intager;
        }

        /// <summary>
        /// Only Equal and NotEqual are decided here; any other filter type returns null instead of
        /// a match result.
        /// </summary>
        protected override bool? ExecuteProperty(object propertyValue)
        {
            switch (FilterType)
            {
                case FilterType.Equal:
                    return Equals(propertyValue, Value);
                case FilterType.NotEqual:
                    return !Equals(propertyValue, Value);
                default:
                    return null;
            }
        }
    }
}
