using PRISAREN.Client.Cache;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Data;

namespace ERP.UI.Framework.Converters
{
    /// <summary>
    /// The fields of a filter context, one per public filter property (reading it registers the
    /// filter). An enum filter chooses among the enum's values; an entity filter among the
    /// context's list named after it with "Source" (Firm, FirmSource). A nullable choice starts
    /// with an empty entry, which clears the filter.
    /// </summary>
    public class FilterFields : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            FilterContext context = value as FilterContext;
            if (context == null)
            {
                return null;
            }
            List<FilterField> fields = new List<FilterField>();
            foreach (PropertyInfo property in context.GetType().GetProperties().Where(p => typeof(FilterBase).IsAssignableFrom(p.PropertyType) && p.GetIndexParameters().Length == 0))
            {
                FilterField field = new FilterField { Name = property.Name, Filter = (FilterBase)property.GetValue(context) };
                Type type = property.PropertyType.IsGenericType ? property.PropertyType.GetGenericArguments()[0] : null;
                if (type != null)
                {
                    Type enumType = Nullable.GetUnderlyingType(type) ?? type;
                    IEnumerable choices = enumType.IsEnum ? Enum.GetValues(enumType) : context.GetType().GetProperty(property.Name + "Source")?.GetValue(context) as IEnumerable;
                    IEnumerable<object> empty = !type.IsValueType || enumType != type ? new object[] { null } : new object[0];
                    field.Choices = empty.Concat((choices ?? new object[0]).Cast<object>().Distinct()).ToList();
                    field.DisplayMember = enumType.IsEnum ? null : type.GetProperty("FullName") != null ? "FullName" : "Name";
                }
                fields.Add(field);
            }
            return fields;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
