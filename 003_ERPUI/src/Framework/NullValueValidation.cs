/*
 * Fails null values and values whose string form is empty, and passes anything else.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ERP.UI.Framework
{
    public class NullValueValidation : ValidationRule
    {

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Whitespace-only text is not equal to string.Empty, so it passes.
            if (value == null || value.ToString() == string.Empty)
                return new ValidationResult(false, "Alan boş bırakılamaz!");
            return ValidationResult.ValidResult;
        }
    }
}
