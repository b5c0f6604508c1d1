using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace ERP.UI.Framework.Converters
{
    /// <summary>
    /// A new copy of a list that its service fills in place, so that a list shows the new values
    /// each time the service announces the list again.
    /// </summary>
    public class ListCopy : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            IEnumerable list = value as IEnumerable;
            return list != null ? list.Cast<object>().ToList() : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
