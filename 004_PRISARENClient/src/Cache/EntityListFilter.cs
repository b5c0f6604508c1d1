/*
 * Filters on a list of entities by turning the list into a bracketed value list, built from one
 * property read from each entity.
 */
using System.Collections.Generic;
using System.Linq;
using PRISAREN.Common.Framework;
using System.Text;

namespace PRISAREN.Client.Cache
{
    public class EntityListFilter<T> : EntityFilter<T>
    {
        List<T> _value;
        public EntityListFilter()
        {
        }

        public List<T> Value
        {
            // Creates an empty list on first read, so the getter never returns null even after
            // null was assigned; that read does not raise OnValueChanged.
            get
            {
                if (_value == null)
                {
                    _value = new List<T>();
                }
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
            get { return Value != null && Value.Count > 0; }
        }

        protected override string GetValueString()
        {

            // With no entries or no Property, null is returned. Example: entities whose property
            // values are 3 and 7, with no splitter and an empty prefix and suffix, give "[3" +
            // CommaChar + "7]".
            if (HasValue && (Property != null))
            {
                StringBuilder builder = new StringBuilder();
                builder.Append("[");
                for (int i = 0; i < Value.Count; i++)
                {
                    if (i > 0)
                    {
                        builder.Append(FilterBase.CommaChar);
                    }
                    var val = Property.GetValue(Value[i], null);                    
                    builder.Append(string.Format("{0}{1}{2}{3}{0}", AddFieldSplitter ? FilterBase.FieldSplitter : string.Empty, base.ValuePrefix, val, base.ValueSuffix));
                }
                builder.Append("]");
                return builder.ToString();
            }
            return null;

        }



    }
}
