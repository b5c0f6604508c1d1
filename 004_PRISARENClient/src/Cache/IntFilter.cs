/*
 * Filters on an optional whole number, written as a plain numeric value without field splitters,
 * and matches boxed int properties in memory.
 */
using PRISAREN.Common.Framework;

namespace PRISAREN.Client.Cache
{
    public class IntFilter : FilterBase
    {
        private int? _value;

        public IntFilter()
        {
            AddFieldSplitter = false;
        }

        public int? Value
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

        public override bool HasValue
        {
            // A null Value marks the filter as inactive, so its context skips it both when
            // building conditions and when executing.
            get { return Value.HasValue; }
        }

        protected override string GetValueString()
        {
            if (HasValue)
            {
                return Value.ToString();
            }
            return null;
        }

        protected override FieldDataType GetValueType()
        {
            return FieldDataType.Number;
        }

        /// <summary>
        /// A property that is not a boxed int never matches. Comparisons are written with the
        /// stored value on the left side, as the engine does: with Value 5, a property of 7
        /// passes Greater.
        /// </summary>
        protected override bool? ExecuteProperty(object propertyValue)
        {
            if (propertyValue is int)
            {
                // Each case compares the int with the lifted nullable Value: if Value were null,
                // Equal and the ordered comparisons would give false and NotEqual would give true.
                // Filter types with no case give null, which a context passes on as its result.
                switch (FilterType)
                {
                    case FilterType.Equal:
                        return (int)propertyValue == Value;
                    case FilterType.NotEqual:
                        return (int)propertyValue != Value;
                    case FilterType.Greater:
                        return (int)propertyValue > Value;
                    case FilterType.Less:
                        return (int)propertyValue < Value;
                    case FilterType.GreaterAndEqual:
                        return (int)propertyValue >= Value;
                    case FilterType.LessAndEqual:
                        return (int)propertyValue <= Value;
                    default:
                        return null;
                }
            }
            return false;
        }
    }
}
