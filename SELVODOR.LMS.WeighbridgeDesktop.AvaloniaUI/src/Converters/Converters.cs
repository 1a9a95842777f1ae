using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Converters;

/// <summary>
/// A flag to one of two brushes. As a multi-binding: (flag, brush when true, brush when false);
/// as a single binding the parameter names the two colours, "true|false" (green and red when absent).
/// Brushes may be given as brushes, colours or colour strings.
/// </summary>
public sealed class BoolToBrushConverter : IValueConverter, IMultiValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var colours = (parameter as string)?.Split('|');
        return value is true
            ? ToBrush(colours is { Length: 2 } ? colours[0] : "#16A34A")
            : ToBrush(colours is { Length: 2 } ? colours[1] : "#DC2626");
    }

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        => values.Count < 3 ? null : ToBrush(values[0] is true ? values[1] : values[2]);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    internal static IBrush? ToBrush(object? value) => value switch
    {
        IBrush brush => brush,
        Color color => new SolidColorBrush(color),
        string text when Color.TryParse(text, out var parsed) => new SolidColorBrush(parsed),
        _ => null,
    };
}

/// <summary>True when the value's name equals the parameter (ignoring case); back, the parameter as the enum.</summary>
public sealed class EnumEqualsConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not null && string.Equals(value.ToString(), parameter?.ToString(), StringComparison.OrdinalIgnoreCase);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var enumType = Nullable.GetUnderlyingType(targetType) ?? targetType;
        return value is true && enumType.IsEnum && parameter is not null
            ? Enum.Parse(enumType, parameter.ToString()!, ignoreCase: true)
            : Avalonia.Data.BindingOperations.DoNothing;
    }
}

/// <summary>Encoded image bytes (PNG, JPEG) to a bitmap; empty or unreadable bytes give nothing.</summary>
public sealed class BytesToBitmapConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not byte[] { Length: > 0 } bytes) return null;
        try { return new Bitmap(new MemoryStream(bytes)); }
        catch { return null; }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>A flag to a row or column size: the parameter names both, "whenTrue|whenFalse" (default "*|0").</summary>
public sealed class BoolToGridLengthConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var sizes = (parameter as string)?.Split('|') is { Length: 2 } given ? given : ["*", "0"];
        return GridLength.Parse(value is true ? sizes[0] : sizes[1]);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Blank text to null, both ways, so an emptied box clears an optional value.</summary>
public sealed class BlankToNullConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string s && string.IsNullOrWhiteSpace(s) ? null : value;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Convert(value, targetType, parameter, culture);
}

/// <summary>The login window's server state ("online", "offline", "checking") to its dot colour.</summary>
public sealed class ConnectionStateToBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BoolToBrushConverter.ToBrush((value as string)?.ToLowerInvariant() switch
        {
            "online" => "#16A34A",
            "offline" => "#DC2626",
            _ => "#F59E0B",
        });

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// History badge colours. Parameter "mode": IN / OUT; "type": the detach flag; "loading": the
/// server's loading status key.
/// </summary>
public sealed class HistoryBadgeBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BoolToBrushConverter.ToBrush((parameter as string) switch
        {
            "mode" => value as string == "IN" ? "#2563EB" : "#EA580C",
            "type" => value is true ? "#7C3AED" : "#6B7280",
            "loading" => (value as string) switch
            {
                "COMPLETED" or "LOADED" or "UNLOADED" or "DONE" => "#16A34A",
                "LOADING" or "UNLOADING" or "IN_PROGRESS" => "#D97706",
                _ => "#6B7280",
            },
            _ => "#6B7280",
        });

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>A document type to its operator-facing name.</summary>
public sealed class PrintDocTypeLabelConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is PrintDocType docType ? PrintDocTypeLabels.For(docType) : value?.ToString();

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>A UI scale percent to its label, e.g. "125%", marking the default.</summary>
public sealed class UiScaleLabelConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is int percent
            ? percent == UiScale.DefaultPercent ? $"{percent}% (default)" : $"{percent}%"
            : value?.ToString();

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
