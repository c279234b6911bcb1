/*
 * WPF validation rule that passes a bound value only when its string form parses as a 32-bit
 * integer; a null value or one outside the Int32 range fails with a fixed message.
 */
using System;
using System.Windows.Controls;

namespace MovieStudio.Classes
{
    public class IntegerValidator : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            string sText = "";

            if (value != null)
            {
                sText = value.ToString();
            }
            int n;
            // This TryParse overload uses the current thread culture, not the cultureInfo
            // argument.
            if (Int32.TryParse(sText, out n))
            {
                return new ValidationResult(true, "");
            }
            else
            {
                return new ValidationResult(false, "Validation failed");
            }
        }
    }

}
