using PRISAREN.Client.Cache;
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace ERP.UI.Framework
{
    /// <summary>
    /// One filter of a list's filter context, as the filter popup shows it: its name, the filter
    /// whose Value the field edits and, for an enum or entity filter, the values to choose from.
    /// </summary>
    public class FilterField
    {
        public string Name { get; set; }

        public FilterBase Filter { get; set; }

        public IList Choices { get; set; }

        public string DisplayMember { get; set; }
    }

    /// <summary>
    /// The editor of a filter field: a date, a three-state check, a choice list or a text box.
    /// </summary>
    public class FilterFieldTemplateSelector : DataTemplateSelector
    {
        public DataTemplate TextTemplate { get; set; }

        public DataTemplate DateTemplate { get; set; }

        public DataTemplate BoolTemplate { get; set; }

        public DataTemplate ChoiceTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FilterField field = item as FilterField;
            if (field == null)
            {
                return null;
            }
            if (field.Filter is DateTimeFilter)
            {
                return DateTemplate;
            }
            if (field.Filter is BoolFilter)
            {
                return BoolTemplate;
            }
            return field.Choices != null ? ChoiceTemplate : TextTemplate;
        }
    }
}
