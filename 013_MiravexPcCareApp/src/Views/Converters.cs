using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Miravex.PcCare.App.Views;

/// <summary>Inverts a bool into <see cref="Visibility"/> — <c>true</c> collapses, anything else shows.</summary>
public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Visible while a string is non-blank, an <c>int</c> is non-zero, or any other value is present.
/// Pass the parameter <c>invert</c> for the opposite.</summary>
public sealed class HasValueToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The switch order matters: null, strings and ints are checked before the catch-all, so a
        // blank string or 0 hides, while false or 0.0 still count as present.
        bool hasValue = value switch
        {
            null => false,
            string s => !string.IsNullOrWhiteSpace(s),
            int i => i != 0,
            _ => true,
        };
        // Only the exact lowercase text "invert" flips the result.
        if (parameter is string mode && mode == "invert")
            hasValue = !hasValue;
        return hasValue ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>A notice's resource: <c>Notice.Error</c> when the bound value is <c>true</c>, otherwise <c>Notice.Success</c>.</summary>
public sealed class NoticeStyleConverter : IValueConverter
{
    /// <summary>
    /// TryFindResource returns null when the key is missing, leaving the target property unset
    /// rather than throwing; Application.Current must exist.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        Application.Current.TryFindResource(value is true ? "Notice.Error" : "Notice.Success");

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Visible only when every bound value is <c>true</c>.</summary>
public sealed class AllTrueToVisibilityConverter : IMultiValueConverter
{
    /// <summary>
    /// An empty values array is Visible, because All is true for no items; unset values are not
    /// true and collapse.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
        values.All(v => v is true) ? Visibility.Visible : Visibility.Collapsed;

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>True while a bound width is positive and below the limit given as the parameter (parsed with the invariant
/// culture). A width of zero — not yet measured — is not <c>true</c>.</summary>
public sealed class WidthBelowConverter : IValueConverter
{
    /// <summary>
    /// Parsing with the invariant culture makes the parameter "600.5" mean the same under every
    /// locale; a missing or unparsable parameter gives false. Example: width 500 with "600" gives
    /// true, 0 gives false.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is double width && width > 0 &&
        double.TryParse(parameter as string, NumberStyles.Float, CultureInfo.InvariantCulture, out double limit) && width < limit;

    /// <summary>Nothing is stored back.</summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
