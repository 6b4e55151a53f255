/*
 * WPF binding rule that accepts a value whose text is at most four hex digits in either case; null
 * fails.
 */
using System.Globalization;
using System.Windows.Controls;
using System.Text.RegularExpressions;

namespace EN13757SnifferWindows.Validations;

internal partial class ShortAddressValidationRule : ValidationRule
{
    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        if (value != null && ShortAddressRegex().IsMatch(value.ToString()))
        {
            return new ValidationResult(true, null);
        }

        return new ValidationResult(false, "Must be up to 4 hexadecimal digits (0-9 A-F a-f)");
    }

    /// <summary>
    /// The zero lower bound lets an empty string pass; 1A2B passes, while 12345 fails.
    /// </summary>
    [GeneratedRegex("^[A-Fa-f0-9]{0,4}$")]
    private static partial Regex ShortAddressRegex();
}
