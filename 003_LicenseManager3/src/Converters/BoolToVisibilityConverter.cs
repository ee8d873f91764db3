/*
 * WPF binding converters that turn a bool into a Visibility or a grid column span, and a string
 * into a Visibility. Each exposes one shared Instance, which is enough because none of them keeps
 * state.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LicenseManager3.Converters;

[ValueConversion(typeof(bool), typeof(Visibility))]
public sealed class BoolToVisibility : IValueConverter
{
    public static readonly BoolToVisibility Instance = new BoolToVisibility();

    /// <summary>
    /// Only a boxed true gives Visible; false, null and any non-bool value collapse the element.
    /// </summary>
    public object Convert(object v, Type t, object p, CultureInfo c) =>
        v is true ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Returns true only for Visible, so Hidden maps back to false.
    /// </summary>
    public object ConvertBack(object v, Type t, object p, CultureInfo c) =>
        v is Visibility visibility && visibility == Visibility.Visible;
}

[ValueConversion(typeof(bool), typeof(Visibility))]
public sealed class InverseBoolToVisibility : IValueConverter
{
    public static readonly InverseBoolToVisibility Instance = new InverseBoolToVisibility();

    public object Convert(object v, Type t, object p, CultureInfo c) =>
        v is true ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Returns true only for Collapsed, so Visible and Hidden both map back to false.
    /// </summary>
    public object ConvertBack(object v, Type t, object p, CultureInfo c) =>
        v is Visibility visibility && visibility == Visibility.Collapsed;
}

[ValueConversion(typeof(bool), typeof(int))]
public sealed class BoolToColumnSpan : IValueConverter
{
    public static readonly BoolToColumnSpan Instance = new BoolToColumnSpan();
    /// <summary>
    /// A boxed true spans two columns; anything else, null included, spans one.
    /// </summary>
    public object Convert(object v, Type t, object p, CultureInfo c) => v is true ? 2 : 1;

    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>
/// непустая строка → Visible   (строка есть)
/// null / "" / не строка → Collapsed (пусто)
/// </summary>
[ValueConversion(typeof(string), typeof(Visibility))]
public sealed class StringToVisibility : IValueConverter
{
    public static readonly StringToVisibility Instance = new StringToVisibility();
    public object Convert(object v, Type t, object p, CultureInfo c) =>
        string.IsNullOrEmpty(v as string) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object v, Type t, object p, CultureInfo c) =>
        throw new NotSupportedException();
}
