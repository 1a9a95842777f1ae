/*
 * Builds, in code, the item templates and panel template used for this weighbridge column view,
 * alongside the XAML loading for the partial class. Every data template ignores its item argument
 * and instead binds by property path, so the values come from the DataContext the presenter
 * assigns to each created control. The row template composes a checkbox plus four text cells
 * through a shared cell helper.
 */
using Avalonia.Controls;
using System.Runtime.ExceptionServices;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Converters;
using SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Weighment;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using QRCoder;
using SELVODOR.LMS.WeighbridgeDesktop.Services;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Weighment;

public partial class BridgeColumnView : UserControl
{
    /// <summary>
    /// One converter instance of each kind is created per view instance.
    /// </summary>
    private readonly BoolToBrushConverter _boolToBrushConverter = new BoolToBrushConverter();
    private readonly EnumEqualsConverter _enumEqualsConverter = new EnumEqualsConverter();
    private readonly BytesToBitmapConverter _bytesToBitmapConverter = new BytesToBitmapConverter();
    private readonly BoolToGridLengthConverter _boolToGridLengthConverter = new BoolToGridLengthConverter();
    private readonly BlankToNullConverter _blankToNullConverter = new BlankToNullConverter();

    /// <summary>
    /// Loads the XAML paired with this class into this instance; named controls exist only after
    /// this call.
    /// </summary>
    private void InitializeComponent()
    {
        global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }

    private static IDataTemplate CreateDisplayTemplate()
    {
        // Both the item and name-scope arguments are discarded; the TextBlock's binding resolves
        // against the item once it becomes the DataContext.
        return new FuncDataTemplate<object>((_, _) => CreateBoundTextBlock("Display"));
    }

    private static IDataTemplate CreateNameTemplate()
    {
        return new FuncDataTemplate<object>((_, _) => CreateBoundTextBlock("Name"));
    }

    private static TextBlock CreateBoundTextBlock(string path)
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, new Binding(path));
        return textBlock;
    }

    private static ITemplate<Panel?> CreateSingleRowPanelTemplate()
    {
        // Fixes the layout to one row of ten equal cells, so a 500-pixel-wide host gives each item
        // 50 pixels.
        return new FuncTemplate<Panel?>(() => new UniformGrid
        {
            Rows = 1,
            Columns = 10
        });
    }

    private static IDataTemplate CreateValueBoxTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var textBox = new TextBox
            {
                Height = 28,
                Margin = new Thickness(0, 0, 4, 0),
                MaxLength = 20,
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            // TwoWay sends typed edits back to the item's Value, and MaxLength caps input at 20
            // characters.
            textBox.Bind(TextBox.TextProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
            return textBox;
        });
    }

    private static IDataTemplate CreateDocumentRowTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var grid = new Grid { Height = 26 };
            // The first column is a fixed 26 pixels for the checkbox, and the rest is shared by
            // the star weights 0.35/0.3/0.2/0.15, which sum to 1. For example, a 426-pixel row
            // leaves 400 pixels, split into 140, 120, 80 and 60.
            grid.ColumnDefinitions.Add(new ColumnDefinition(26, GridUnitType.Pixel));
            grid.ColumnDefinitions.Add(new ColumnDefinition(0.35, GridUnitType.Star));
            grid.ColumnDefinitions.Add(new ColumnDefinition(0.3, GridUnitType.Star));
            grid.ColumnDefinitions.Add(new ColumnDefinition(0.2, GridUnitType.Star));
            grid.ColumnDefinitions.Add(new ColumnDefinition(0.15, GridUnitType.Star));

            var checkBox = new CheckBox
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(checkBox, 0);
            // No mode is given, so the direction of the binding follows the property's default.
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
            grid.Children.Add(checkBox);

            grid.Children.Add(CreateRowCell("RefDocNo", null, 1));
            // N0 shows the number rounded to whole units with group separators, so 12345.6 appears
            // as 12,346 under a culture using commas.
            grid.Children.Add(CreateRowCell("RemainingQty", "{0:N0}", 2));
            grid.Children.Add(CreateRowCell("TakeQty", "{0:N0}", 3));
            grid.Children.Add(CreateRowCell("TotalBags", "{0:N0}", 4));
            return grid;
        });
    }

    private static TextBlock CreateRowCell(string path, string? stringFormat, int column)
    {
        var textBlock = new TextBlock
        {
            FontSize = 10.5,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 4, 0)
        };
        Grid.SetColumn(textBlock, column);
        var binding = new Binding(path);
        // A null format leaves the bound value's default text, as used for RefDocNo.
        if (stringFormat != null)
        {
            binding.StringFormat = stringFormat;
        }
        textBlock.Bind(TextBlock.TextProperty, binding);
        return textBlock;
    }
}
