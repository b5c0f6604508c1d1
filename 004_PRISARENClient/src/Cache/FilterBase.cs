/*
 * Builds text query conditions from one filter value and also tests that filter against in-memory
 * objects. A filter renders either an inline condition (GetCondition) or a placeholder condition
 * (GetConditionWithParameter). In the placeholder form the value is carried by a GetParameter
 * entry, and both sides are keyed by Id, so "@Id" matches on each. Subclasses supply the value
 * text, its data type, whether a value exists, and the per-object comparison. Value changes flag
 * the FilterContext and raise IsEnabled notifications.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using PRISAREN.Client.Cache;
using PRISAREN.Client.Configuration;
using PRISAREN.Common.Framework;

namespace PRISAREN.Client.Cache
{
    public abstract class FilterBase: INotifyPropertyChanged
    {
    

        /// <summary>
        /// Stays null until IsEnabled is assigned, and while it is null the enabled state follows
        /// HasValue.
        /// </summary>
        private bool? _isEnabled = new bool?();
        public bool IsEnabled
        {
            get
            {
                // With no explicit setting, a filter counts as enabled exactly when it has a
                // value. Once set, the stored value wins whatever HasValue says, and the bool
                // setter can never return it to the unset state.
                if (!_isEnabled.HasValue) {
                    return this.HasValue;
                }

                return _isEnabled.Value;
            }
            set
            {
                _isEnabled = value;
                OnPropertyChanged("IsEnabled");
            }
        }

        /// <summary>
        /// These are static and shared by every filter instance. FieldSplitter is the double-quote
        /// wrapped around field names, operator keys and placeholders in each condition string, so
        /// reassigning it changes the output of all filters.
        /// </summary>
        public static string FieldSplitter = '"'.ToString();
        public static string LikeChar = '%'.ToString();
        public static string CommaChar = ','.ToString();


        public int Id { get; set; }
        public FilterContext Context { get; set; }
        public string FieldName { get; set; }
        /// <summary>
        /// Combines Id and FieldName so two filters on the same field stay distinct; Id 3 with
        /// FieldName "Name" gives f3$Name.
        /// </summary>
        public string Field
        {
            get
            {
                return string.Format("f{0}${1}", Id, FieldName);
            }
        }

        public string ValueSuffix { get; set; }
        public string ValuePrefix { get; set; }

        public FilterType FilterType { get; set; }
        /// <summary>
        /// Only GetCondition reads this, for Equal through LessAndEqual, where it wraps the value
        /// in FieldSplitter quotes. The parameter form, GetParameter, In and NotIn ignore it.
        /// </summary>
        public bool AddFieldSplitter { get; set; } = false;

        /// <summary>
        /// Marks the attached context's condition as changed, if there is a context, and re-raises
        /// IsEnabled because its getter may depend on HasValue.
        /// </summary>
        public virtual void OnValueChanged()
        {
            if (Context != null)
            {
                Context.ConditionChanged = true;
            }
            OnPropertyChanged("IsEnabled");
        }

        public string GetCondition()
        {
            // A missing value gives null, while an unhandled FilterType gives an empty string, so
            // callers may need to handle both results.
            if (!HasValue) return null;
            switch (FilterType)
            {
                case FilterType.Equal:
                    // With Id 3, FieldName Name, value abc and AddFieldSplitter true, this yields
                    // "f3$Name" : "abc". With AddFieldSplitter false, the value appears unquoted.
                    return string.Format("{3}{0}{3} : {1}{2}{1}", Field, AddFieldSplitter? FieldSplitter:string.Empty, GetValueString(), FieldSplitter);
                case FilterType.NotEqual:
                    // The operator forms wrap a quoted operator key and the value between
                    // FilterContext.Jsonstart and JsonEnd, for example "f3$Name" : Jsonstart"*neq"
                    // : "abc"JsonEnd. Only the operator token differs between these cases.
                    return string.Format("{4}{0}{4} : {5}{4}{3}{4} : {1}{2}{1}{6}", Field, AddFieldSplitter ? FieldSplitter : string.Empty, GetValueString(), "*neq", FieldSplitter, FilterContext.Jsonstart, FilterContext.JsonEnd);
                case FilterType.Like:
                    return string.Format("{4}{0}{4} : {5}{4}{3}{4} : {1}{2}{1}{6}", Field, AddFieldSplitter ? FieldSplitter : string.Empty, GetValueString(), "*like", FieldSplitter, FilterContext.Jsonstart, FilterContext.JsonEnd);
                case FilterType.NotLike:
                    return string.Format("{4}{0}{4} : {5}{4}{3}{4} : {1}{2}{1}{6}", Field, AddFieldSplitter ? FieldSplitter : string.Empty, GetValueString(), "*nlike", FieldSplitter, FilterContext.Jsonstart, FilterContext.JsonEnd);
                case FilterType.Greater:
                    return string.Format("{4}{0}{4} : {5}{4}{3}{4} : {1}{2}{1}{6}", Field, AddFieldSplitter ? FieldSplitter : string.Empty, GetValueString(), "*gt", FieldSplitter, FilterContext.Jsonstart, FilterContext.JsonEnd);
                case FilterType.Less:
                    return string.Format("{4}{0}{4} : {5}{4}{3}{4} : {1}{2}{1}{6}", Field, AddFieldSplitter ? FieldSplitter : string.Empty, GetValueString(), "*lt", FieldSplitter, FilterContext.Jsonstart, FilterContext.JsonEnd);
                case FilterType.GreaterAndEqual:
                    return string.Format("{4}{0}{4} : {5}{4}{3}{4} : {1}{2}{1}{6}", Field, AddFieldSplitter ? FieldSplitter : string.Empty, GetValueString(), "*gte", FieldSplitter, FilterContext.Jsonstart, FilterContext.JsonEnd);
                case FilterType.LessAndEqual:
                    return string.Format("{4}{0}{4} : {5}{4}{3}{4} : {1}{2}{1}{6}", Field, AddFieldSplitter ? FieldSplitter : string.Empty, GetValueString(), "*lte", FieldSplitter, FilterContext.Jsonstart, FilterContext.JsonEnd);
                case FilterType.In:
                    // In and NotIn ignore AddFieldSplitter and take the value as it is, so
                    // GetValueString must return the bracketed list, as GetParameter needs it.
                    return  string.Format("{3}{0}{3} : {4}{3}{2}{3} : {1}{5}", Field, GetValueString(), "*in", FieldSplitter, FilterContext.Jsonstart , FilterContext.JsonEnd);
                case FilterType.NotIn:
                    return string.Format("{3}{0}{3} : {4}{3}{2}{3} : {1}{5}", Field, GetValueString(), "*nin", FieldSplitter, FilterContext.Jsonstart, FilterContext.JsonEnd);
                default:
                    return string.Empty;
            }
        }

        public string GetConditionWithParameter()
        {
            // Uses the same shapes as GetCondition, but the value is replaced by the placeholder
            // @Id. That placeholder is always quoted, and the real value goes in the matching
            // GetParameter entry.
            if (!HasValue) return null;
            switch (FilterType)
            {
                case FilterType.Equal:
                    // Id 3 on FieldName Name gives "f3$Name" : "@3".
                    return string.Format("{1}{0}{1} : {1}@{2}{1}", Field, FieldSplitter, Id);
                case FilterType.NotEqual:
                    return string.Format("{1}{0}{1} : {4}{1}{3}{1} : {1}@{2}{1}{5}", Field, FieldSplitter, Id, "*neq", FilterContext.Jsonstart, FilterContext.JsonEnd);
                case FilterType.Like:
                    return string.Format("{1}{0}{1} : {4}{1}{3}{1} : {1}@{2}{1}{5}", Field, FieldSplitter, Id, "*like", FilterContext.Jsonstart, FilterContext.JsonEnd);
                case FilterType.NotLike:
                    return string.Format("{1}{0}{1} : {4}{1}{3}{1} : {1}@{2}{1}{5}", Field, FieldSplitter, Id, "*nlike", FilterContext.Jsonstart, FilterContext.JsonEnd);
                case FilterType.Greater:
                    return string.Format("{1}{0}{1} : {4}{1}{3}{1} : {1}@{2}{1}{5}", Field, FieldSplitter, Id, "*gt", FilterContext.Jsonstart, FilterContext.JsonEnd);
                case FilterType.Less:
                    return string.Format("{1}{0}{1} : {4}{1}{3}{1} : {1}@{2}{1}{5}", Field, FieldSplitter, Id, "*lt", FilterContext.Jsonstart, FilterContext.JsonEnd);
                case FilterType.GreaterAndEqual:
                    return string.Format("{1}{0}{1} : {4}{1}{3}{1} : {1}@{2}{1}{5}", Field, FieldSplitter, Id, "*gte", FilterContext.Jsonstart, FilterContext.JsonEnd);
                case FilterType.LessAndEqual:
                    return string.Format("{1}{0}{1} : {4}{1}{3}{1} : {1}@{2}{1}{5}", Field, FieldSplitter, Id, "*lte", FilterContext.Jsonstart, FilterContext.JsonEnd);
                case FilterType.In:
                    return string.Format("{3}{0}{3} : {4}{3}{2}{3} : {3}@{1}{3}{5}", Field, Id, "*in", FieldSplitter, FilterContext.Jsonstart, FilterContext.JsonEnd);
                case FilterType.NotIn:
                    return string.Format("{3}{0}{3} : {4}{3}{2}{3} : {3}@{1}{3}{5}", Field, Id, "*nin", FieldSplitter, FilterContext.Jsonstart, FilterContext.JsonEnd);
                default:
                    return string.Empty;
            }
        }

        public string GetParameter()
        {
            // Renders Jsonstart"@Id":value,"Type":code,"Array":flag JsonEnd followed by a trailing
            // space. The value is inserted exactly as GetValueString returns it, with no added
            // quotes. Code is the integer of GetValueType, and flag is 1 for In or NotIn, else 0.
            // For example, Id 3, value 5, code 2 and Equal give
            // Jsonstart"@3":5,"Type":2,"Array":0JsonEnd.
            return string.Format("{3}{2}@{0}{2}:{1},{2}Type{2}:{5},{2}Array{2}:{6}{4} ", Id, GetValueString(), FieldSplitter,FilterContext.Jsonstart, FilterContext.JsonEnd, (int)GetValueType(), ValueIsArray?1:0);
        }

        public bool ValueIsArray
        {
            get
            {
                // True only for In and NotIn.
                return (FilterType == FilterType.In || FilterType == FilterType.NotIn);
            }
        }

        /// <summary>
        /// Gates both condition builders and the default of IsEnabled.
        /// </summary>
        public abstract bool HasValue { get; }
        protected abstract string GetValueString();
        protected abstract FieldDataType GetValueType();
        public bool? Execute(object Item)
        {
            // Looks up the FieldName property on the item's runtime type through ConfigManager. A
            // null Item throws here, because GetType is called on it.
            PropertyInfo warpper = ConfigManager.GetInstance().GetProperty(Item.GetType(), FieldName);
            if (warpper != null)
            {
                return this.ExecuteProperty(warpper.GetValue(Item, null));
            }
            // Without a matching property the filter gives no verdict, so it returns null rather
            // than false.
            return null;
        }
        /// <summary>
        /// Receives the raw property value, which may be null, and returns match, no match or null
        /// for undecided.
        /// </summary>
        protected abstract bool? ExecuteProperty(object propertyValue);


        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the given name when there are subscribers, and does nothing
        /// otherwise.
        /// </summary>
        public void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
    }

    

}
