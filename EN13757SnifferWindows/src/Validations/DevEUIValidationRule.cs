/*
 * WPF binding rule that accepts a value only when its text is exactly 16 hex digits, in either
 * case; null fails.
 */
using System.Globalization;
using System.Windows.Controls;
using System.Text.RegularExpressions;

namespace EN13757SnifferWindows.Validations;

internal partial class DevEUIValidationRule : ValidationRule
{
    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        if (value != null && DevEUIRegex().IsMatch(value.ToString()))
        {
            return new ValidationResult(true, null);
        }

        return new ValidationResult(false, "Must be exactly 16 hexadecimal digits (0-9 A-F a-f)");
    }

    /// <summary>
    /// Anchored at both ends, so 0123456789ABCDEF passes but 17 digits or a leading space fail.
    /// </summary>
    [GeneratedRegex("^[A-Fa-f0-9]{16}$")]
    private static partial Regex DevEUIRegex();
}
