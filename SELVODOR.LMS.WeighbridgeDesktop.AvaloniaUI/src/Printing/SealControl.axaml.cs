/*
 * Builds the seal-number table on a printed weighment slip. Each time the data context changes, it
 * re-renders the logo and rebuilds the rows into the SealRows items control. Each row is a
 * bordered two-column grid: a numbered seal label on the left and an empty, left-bordered column
 * of fixed width on the right.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Printing;

public partial class SealControl : UserControl
{
    /// <summary>
    /// The table shows at least this many rows. Rows beyond the slip's seals carry only their
    /// number.
    /// </summary>
    private const int MinimumRows = 8;
    private const double TickColumnWidth = 56;

    public SealControl()
    {
        InitializeComponent();
        // Rows are rebuilt from scratch on every context change, so they always match the current
        // seal list.
        DataContextChanged += (_, _) =>
        {
            SlipLogo.Render(this, "LogoImage", "CompanyFallback");
            BuildSealRows();
        };
    }

    private void BuildSealRows()
    {
        var host = this.FindControl<ItemsControl>("SealRows");
        if (host is null)
        {
            return;
        }

        // A null context, or one that is not WeighmentSlipData, yields no seals, which gives eight
        // blank numbered rows.
        var seals = (DataContext as WeighmentSlipData)?.SealNumbers ?? Array.Empty<string>();
        // For example, 3 seals give 8 rows and 10 seals give 10 rows.
        var total = Math.Max(seals.Count, MinimumRows);
        var rows = new List<Control>();
        for (var index = 0; index < total; index++)
        {
            rows.Add(Row(index + 1, index < seals.Count ? seals[index] : string.Empty));
        }

        host.ItemsSource = rows;
    }

    private static Control Row(int number, string seal)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions($"*,{TickColumnWidth}"),
        };
        // TrimEnd drops the trailing space on blank rows, so row 5 shows "5.". Only rows holding a
        // seal are bold.
        var text = new TextBlock
        {
            Text = $"{number}. {seal}".TrimEnd(),
            FontSize = 12,
            FontWeight = seal.Length > 0 ? FontWeight.Bold : FontWeight.Normal,
            Margin = new Avalonia.Thickness(4, 3),
        };
        var tickBorder = new Border
        {
            BorderBrush = Brushes.Black,
            BorderThickness = new Avalonia.Thickness(1, 0, 0, 0),
            Child = new TextBlock
            {
                Text = " ",
                FontSize = 12,
                Margin = new Avalonia.Thickness(4, 3),
            },
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        Grid.SetColumn(text, 0);
        Grid.SetColumn(tickBorder, 1);
        grid.Children.Add(text);
        grid.Children.Add(tickBorder);
        // Each row borders only its top and sides. The next row's top border closes the line
        // below, so the last row gets no bottom edge here.
        return new Border
        {
            BorderBrush = Brushes.Black,
            BorderThickness = new Avalonia.Thickness(1, 1, 1, 0),
            Child = grid,
        };
    }
}
