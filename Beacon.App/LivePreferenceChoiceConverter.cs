/*
 * Maps an enum preference to a checked state and back, keyed by the enum name given as the
 * converter parameter.
 */
using System.Globalization;
using System.Windows.Data;
using Beacon.Core;

namespace Beacon.App;

public sealed class LivePreferenceChoiceConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is LivePreference preference
            && parameter is string rawChoice
            && Enum.TryParse<LivePreference>(rawChoice, out var choice)
            && preference == choice;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only a true value writes the parsed choice back; false yields Binding.DoNothing, so
        // clearing one option leaves the source untouched.
        return value is true
            && parameter is string rawChoice
            && Enum.TryParse<LivePreference>(rawChoice, out var choice)
                ? choice
                : Binding.DoNothing;
    }
}
