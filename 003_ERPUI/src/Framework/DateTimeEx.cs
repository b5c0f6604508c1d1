/*
 * Returns date formatting for a culture that uses a Gregorian calendar. A culture already on
 * Gregorian returns its own format; otherwise a cloned format is switched to a Gregorian calendar.
 */
using System;
using System.Globalization;
using System.Linq;

namespace ERP.UI.Framework
{
    public static class DateTimeEx
    {
        public static DateTimeFormatInfo GetDateFormat(this CultureInfo culture)
        {
            if (culture == null) { throw new ArgumentNullException("culture"); }
            if (culture.Calendar is GregorianCalendar) { return culture.DateTimeFormat; }

            GregorianCalendar gCal = null;
            DateTimeFormatInfo dateFormat = null;

            // Keeps the first Gregorian optional calendar as a fallback but prefers a Localized
            // one, stopping at the first Localized match.
            foreach (var gregorianCalendar in culture.OptionalCalendars.OfType<GregorianCalendar>())
            {
                if (gCal == null) { gCal = gregorianCalendar; }
                if (gregorianCalendar.CalendarType == GregorianCalendarTypes.Localized)
                {
                    gCal = gregorianCalendar;
                    break;
                }
            }

            // With no Gregorian option, invariant formatting gets a default Gregorian calendar.
            // Both branches set Calendar on a clone, because setting it on a read-only format
            // throws.
            if (gCal == null)
            {
                dateFormat = ((CultureInfo)CultureInfo.InvariantCulture.Clone()).DateTimeFormat;
                dateFormat.Calendar = new GregorianCalendar();
            }
            else
            {
                dateFormat = ((CultureInfo)culture.Clone()).DateTimeFormat;
                dateFormat.Calendar = gCal;
            }

            return dateFormat;
        }
    }
}
