using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Input;

namespace DevCertManager.Converters;

/// <summary>WPF converter: <c>True</c> → <see cref="Cursors.Wait"/>; <c>False</c> → <see cref="Cursors.Arrow"/>.</summary>
public sealed class BooleanToWaitCursorConverter : IValueConverter
{
    /// <inheritdoc />
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? Cursors.Wait : Cursors.Arrow;

    /// <inheritdoc />
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
