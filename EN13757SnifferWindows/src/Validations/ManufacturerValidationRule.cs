/*
 * WPF binding rule that accepts a value only when its text is exactly three uppercase ASCII
 * letters; null fails.
 */
using System.Globalization;
using System.Windows.Controls;
using System.Text.RegularExpressions;

namespace EN13757SnifferWindows.Validations;

internal partial class ManufacturerValidationRule : ValidationRule
{
    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        if (value != null && OMSManufacturerRegex().IsMatch(value.ToString()))
        {
            return new ValidationResult(true, null);
        }

        return new ValidationResult(false, "Must be exactly three uppercase letters");
    }

    /// <summary>
    /// Lowercase letters fail, so abc is rejected while ABC passes; digits and spaces are rejected
    /// too.
    /// </summary>
    [GeneratedRegex("^[A-Z]{3}$")]
    private static partial Regex OMSManufacturerRegex();
}
