/*
 * Maps each ReportDateTimeFilter preset to a fixed Turkish label and offers that mapping two ways:
 * as a static helper for code and as a one-way IValueConverter for bindings. Convert only adapts
 * the bound object to a nullable preset and hands it to ConvertEnum, so both paths give the same
 * text.
 */
using ERP.Service.Raports;
using System;
using System.Globalization;
using System.Windows.Data;

namespace ERP.UI.Framework.Converters
{
    /// <summary>
    /// The Turkish text of a date range preset; as a converter it shows the presets in lists.
    /// </summary>
    public class EnumToDescription : IValueConverter
    {
        /// <summary>
        /// A null filter, or a value with no case here, falls through to an empty string instead of
        /// throwing, so such a preset shows blank.
        /// </summary>
        public static string ConvertEnum(ReportDateTimeFilter? filter)
        {
            switch (filter)
            {
                case ReportDateTimeFilter.Today:
                    return "Bugün";
                case ReportDateTimeFilter.Yesterday:
                    return "Dün";
                case ReportDateTimeFilter.Last7Days:
                    return "Son 7 Gün";
                case ReportDateTimeFilter.Last14Days:
                    return "Son 14 Gün";
                case ReportDateTimeFilter.Last30Days:
                    return "Son 30 Gün";
                case ReportDateTimeFilter.Last3Months:
                    return "Son 3 Ay";
                case ReportDateTimeFilter.Last12Months:
                    return "Son 12 Ay";
                case ReportDateTimeFilter.NextWeek:
                    return "Gelecek 7 Gün";
                case ReportDateTimeFilter.NextTwoWeek:
                    return "Gelecek 14 Gün";
                case ReportDateTimeFilter.NextMonth:
                    return "Gelecek Ay";
                case ReportDateTimeFilter.NextQuarter:
                    return "Gelecek 3 Ay";
                case ReportDateTimeFilter.NextYear:
                    return "Gelecek 12 Ay";
                case ReportDateTimeFilter.SelectedDates:
                    return "Tarih Aralığı Seç";
                case ReportDateTimeFilter.PreviousActualInterval:
                    return "Önceki Dönem";
                case ReportDateTimeFilter.ThisCurrentLastYear:
                    return "Geçen Yıl Aynı Dönem";
            }
            return string.Empty;
        }

        /// <summary>
        /// The as-cast unboxes a boxed preset to its nullable form; any other object, including
        /// null, becomes null and so yields the empty string.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ConvertEnum(value as ReportDateTimeFilter?);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The labels are for display only, so bindings must be one-way; turning a label back
            // into a preset throws.
            throw new NotSupportedException();
        }
    }
}
