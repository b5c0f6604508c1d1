/*
 * Filters on a text value. The value is written as a quoted string literal with an optional
 * pattern prefix and suffix. In memory, it is matched against string properties with exact,
 * contains, starts-with or ends-with tests.
 */
using Newtonsoft.Json;
using PRISAREN.Common.Framework;
using System;
using System.Linq;

namespace PRISAREN.Client.Cache
{
    public class TextFilter : FilterBase
    {
        private string _value;

        public TextFilter()
        {
            AddFieldSplitter = true;
        }

        public string Value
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
            // Null and empty text both count as no value, so an empty string can never be filtered
            // for.
            get { return !string.IsNullOrEmpty(Value); }
        }

        protected override string GetValueString()
        {
            // The first character of FieldSplitter is used as the quote around the literal.
            // Example: with a prefix and suffix set, Value abc gains both, while a Value that
            // already ends with the suffix gains only the prefix.
            if (HasValue)
            {
                // The prefix and suffix are added only when the value does not already start or
                // end with them, so a value typed with them is not doubled. Quotes and
                // backslashes in the text are escaped.
                return JsonConvert.ToString(string.Format("{0}{1}{2}", !string.IsNullOrEmpty(ValuePrefix) && !Value.StartsWith(ValuePrefix) ? ValuePrefix : null, Value, !string.IsNullOrEmpty(ValueSuffix) && !Value.EndsWith(ValueSuffix) ? ValueSuffix : null), FieldSplitter[0]);
            }
            return null;
        }

        protected override FieldDataType GetValueType()
        {
            return FieldDataType.Text;
        }

        protected override bool? ExecuteProperty(object propertyValue)
        {
            // Null and non-string properties never match. Matching uses Value as stored, without
            // the prefix or suffix that GetValueString adds.
            if (propertyValue is string)
            {
                switch (FilterType)
                {
                    // Equal and NotEqual are exact, case-sensitive comparisons.
                    case FilterType.Equal:
                        return (propertyValue as string) == Value;
                    case FilterType.NotEqual:
                        return (propertyValue as string) != Value;
                    case FilterType.Like:
                        // The like char as suffix leaves the pattern open at the end, so the
                        // property must start with Value; as prefix, the property must end with
                        // Value; on both sides, Value may appear anywhere. With neither, Like
                        // falls back to equality.
                        if ((ValueSuffix == FilterBase.LikeChar) && (ValuePrefix == FilterBase.LikeChar))
                        {
                            return (propertyValue as string).Contains(Value);
                        }
                        else if (ValueSuffix == FilterBase.LikeChar)
                        {
                            return (propertyValue as string).StartsWith(Value, StringComparison.Ordinal);
                        }
                        else if (ValuePrefix == FilterBase.LikeChar)
                        {
                            return (propertyValue as string).EndsWith(Value, StringComparison.Ordinal);
                        }
                        return (propertyValue as string) == Value;
                    case FilterType.NotLike:
                        // NotLike is the exact negation of each Like case.
                        if ((ValueSuffix == FilterBase.LikeChar) && (ValuePrefix == FilterBase.LikeChar))
                        {
                            return !(propertyValue as string).Contains(Value);
                        }
                        else if (ValueSuffix == FilterBase.LikeChar)
                        {
                            return !(propertyValue as string).StartsWith(Value, StringComparison.Ordinal);
                        }
                        else if (ValuePrefix == FilterBase.LikeChar)
                        {
                            return !(propertyValue as string).EndsWith(Value, StringComparison.Ordinal);
                        }
                        return (propertyValue as string) != Value;
                    default:
                        // Other filter types give null, which a context returns as a non-true
                        // result.
                        return null;
                }
            }
            return false;
        }
    }
}
