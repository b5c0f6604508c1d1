/*
 * Filters by an entity object: the property named by ValueProperty is read from Value by
 * reflection and written, with ValuePrefix and ValueSuffix, as the value string. The field type
 * follows that property's type, and ExecuteProperty always returns null.
 */
using PRISAREN.Common.Operation;
using Newtonsoft.Json;
using System.Reflection;

namespace PRISAREN.Client.Cache
{
    public class EntityFilter<T> : FilterBase
    {
        #region Fileds

        T _value;
        System.Reflection.PropertyInfo _property;

        #endregion

        #region Constructors

        public EntityFilter()
            : base()
        {
        }

        #endregion

        #region Properties

        public T Value
        {
            get
            {
                return this._value;
            }
            set
            {
                this._value = value;
                OnValueChanged();
            }
        }

        public string ValueProperty { get; set; }

        /// <summary>
        /// Looked up once and cached, so a later change to ValueProperty does not replace a
        /// property already found; null when ValueProperty is empty or T has no such public
        /// property.
        /// </summary>
        public PropertyInfo Property
        {
            get
            {
                if (!string.IsNullOrEmpty(this.ValueProperty) && this._property == null)
                {
                    this._property = typeof(T).GetProperty(this.ValueProperty);
                }
                return _property;
            }
        }

        /// <summary>
        /// For a non-nullable value type T this is always true.
        /// </summary>
        public override bool HasValue
        {
            get { return Value!=null; }
        }

        #endregion

        #region Methods

        protected override string GetValueString()
        {
            if (HasValue && Property!=null)
            {
                var value = Property.GetValue(Value, null);
                // Example: with empty prefix and suffix and AddFieldSplitter off, a property value
                // of 42 gives "42"; with it on, the splitter appears at both ends.
                return string.Format("{3}{0}{1}{2}{3}", ValuePrefix, value, ValueSuffix, (this.AddFieldSplitter ? FilterBase.FieldSplitter: string.Empty));
            }
            return null;
        }
        protected override Common.Framework.FieldDataType GetValueType()
        {
            if(Property != null)
            {
                return QueryParameter.GetParameterType(Property.PropertyType);
            }
            // Without a resolved property the type falls back to DynamicType.
            return Common.Framework.FieldDataType.DynamicType;
        }

        protected override bool? ExecuteProperty(object propertyValue)
        {
            return null;
        }
        #endregion
    }
}
