using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Services;

/// <summary>The strip on a dialog that names the weighbridge line it came from; none without a name.</summary>
public static class LineBanner
{
    public static Control? For(string? lineName) => string.IsNullOrWhiteSpace(lineName)
        ? null
        : new Border
        {
            Background = new SolidColorBrush(Color.Parse("#FEF3C7")),
            Padding = new Thickness(24, 6),
            Child = new TextBlock
            {
                Text = lineName.Trim(),
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Color.Parse("#92400E")),
            },
        };
}
