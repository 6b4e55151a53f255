/*
 * WPF binding rule that accepts a value only when its text is exactly 32 hex digits, in either
 * case; null fails.
 */
using System.Globalization;
using System.Windows.Controls;
using System.Text.RegularExpressions;

namespace EN13757SnifferWindows.Validations;

internal partial class HexkeyValidationRule : ValidationRule
{
    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        if (value != null && HexKeyRegex().IsMatch(value.ToString()))
        {
            return new ValidationResult(true, null);
        }

        return new ValidationResult(false, "Must be exactly 32 hexadecimal digits (0-9 A-F a-f)");
    }

    /// <summary>
    /// Anchored at both ends, so 31 or 33 digits, spaces or separators all fail.
    /// </summary>
    [GeneratedRegex("^[A-Fa-f0-9]{32}$")]
    private static partial Regex HexKeyRegex();
}
