using System;
using System.Globalization;
using System.Windows.Data;

namespace DevCertManager.Converters;

/// <summary>WPF converter that negates a boolean so a button can be disabled while <c>IsBusy</c> is true.</summary>
public sealed class InverseBooleanConverter : IValueConverter
{
    /// <inheritdoc />
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is bool b && !b;

    /// <inheritdoc />
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is bool b && !b;
}
