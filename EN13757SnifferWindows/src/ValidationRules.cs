/*
 * Three WPF validation rules check the string form of a bound value against anchored regular
 * expressions: a three-letter uppercase code, a 32-digit hex key and a 16-digit hex identifier.
 * Each rule returns either a valid result with no error content or an invalid one carrying a
 * message to display.
 */
using System.Globalization;
using System.Windows.Controls;
using System.Text.RegularExpressions;

namespace EN13757SnifferWindows
{
    public class ManufacturerValidationRule : ValidationRule
    {
        /// <summary>
        /// A null value fails. Any other object is checked through its ToString text, so "ABC"
        /// passes while "abc" and "ABCD" fail.
        /// </summary>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Check if the input matches exactly three uppercase letters
            if (value != null && Regex.Match(value.ToString(), @"^[A-Z]{3}$").Success)
            {
                return new ValidationResult(true, null);
            }
            else
            {
                return new ValidationResult(false, "Must be exactly three uppercase letters");
            }
        }
    }
    public class HexkeyValidationRule : ValidationRule
    {
        /// <summary>
        /// 32 hex digits encode 16 bytes. Letters may be in either case.
        /// </summary>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Check if the input matches exactly 32 hexadecimal digits (case-insensitive)
            if (value != null && Regex.Match(value.ToString(), @"^[A-Fa-f0-9]{32}$").Success)
            {
                return new ValidationResult(true, null);
            }
            else
            {
                return new ValidationResult(false, "Must be exactly 32 hexadecimal digits (0-9 A-F a-f)");
            }
        }
    }
    public class DevEUIValidationRule : ValidationRule
    {
        /// <summary>
        /// 16 hex digits encode 8 bytes, so a 15- or 17-digit entry is rejected.
        /// </summary>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Check if the input matches exactly 16 hexadecimal digits (case-insensitive)
            if (value != null && Regex.Match(value.ToString(), @"^[A-Fa-f0-9]{16}$").Success)
            {
                return new ValidationResult(true, null);
            }
            else
            {
                return new ValidationResult(false, "Must be exactly 16 hexadecimal digits (0-9 A-F a-f)");
            }
        }
    }
}
