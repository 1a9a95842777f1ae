/*
 * Builds in code the controls for one print-output row of the configuration view: a grid holding a
 * document-type picker, a printer picker, a copies box, a test-print button and a remove button,
 * with a status line underneath. Nearly every control binds by property name to the row's
 * DataContext, so that object must expose those names. The remove button is the exception and
 * reaches up to the enclosing ItemsControl instead. The two label helpers render a bound value
 * through converters looked up as resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Configuration;

public partial class ConfigurationView : UserControl
{
    private Control BuildPrintOutputRow()
    {
        var row = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };

        // The 12-pixel columns at odd indexes are spacers, so the five controls sit in the even
        // columns 0, 2, 4, 6 and 8, with widths 160, star, 70, 90 and 30.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("160,12,*,12,70,12,90,12,30") };
        row.Children.Add(grid);

        // Each dropdown item is drawn by BuildPrintDocTypeLabel, whose path-less binding passes
        // the item itself to the converter.
        var docTypeCombo = new ComboBox
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildPrintDocTypeLabel())
        };
        grid.Children.Add(docTypeCombo);
        Grid.SetColumn(docTypeCombo, 0);
        docTypeCombo.Classes.Add("stdCombo");
        docTypeCombo.Bind(ComboBox.ItemsSourceProperty, new Binding("DocTypeOptions"));
        docTypeCombo.Bind(ComboBox.SelectedItemProperty, new Binding("DocType", BindingMode.TwoWay));

        var printerCombo = new ComboBox();
        grid.Children.Add(printerCombo);
        Grid.SetColumn(printerCombo, 2);
        printerCombo.Classes.Add("stdCombo");
        printerCombo.Bind(ComboBox.ItemsSourceProperty, new Binding("PrinterIdOptions"));
        printerCombo.Bind(ComboBox.SelectedItemProperty, new Binding("PrinterId", BindingMode.TwoWay));
        ToolTip.SetTip(printerCombo, "Select a printer defined in the Printers section above");

        var copiesBox = new TextBox();
        grid.Children.Add(copiesBox);
        Grid.SetColumn(copiesBox, 4);
        copiesBox.Classes.Add("editField");
        copiesBox.Bind(TextBox.TextProperty, new Binding("Copies", BindingMode.TwoWay));
        ToolTip.SetTip(copiesBox, "Number of copies");

        var testPrintButton = new Button
        {
            Content = "Test print",
            Padding = new Thickness(8, 5, 8, 5),
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        grid.Children.Add(testPrintButton);
        Grid.SetColumn(testPrintButton, 6);
        testPrintButton.Classes.Add("outline");
        testPrintButton.Classes.Add("test");
        testPrintButton.Bind(Button.CommandProperty, new Binding("TestPrintCommand"));
        ToolTip.SetTip(testPrintButton, "Print this document on this printer now, with dummy data. One copy, whatever Copies says.");

        var removeButton = new Button
        {
            Content = "✕",
            Width = 28,
            Height = 28,
            Padding = new Thickness(0)
        };
        grid.Children.Add(removeButton);
        Grid.SetColumn(removeButton, 8);
        removeButton.Classes.Add("outline");
        // The command comes from the Tag of the nearest ancestor ItemsControl, not from the row's
        // DataContext, so that list must have its Tag set to an object with RemoveOutputCommand.
        removeButton.Bind(Button.CommandProperty, new Binding("Tag.RemoveOutputCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // A Binding with no path yields the row's own DataContext, so the command receives the
        // item to remove.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(removeButton, "Remove this print job");

        var statusText = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0)
        };
        // The status line is a second child of the StackPanel, below the grid, and stays hidden
        // while HasTestStatus is false.
        row.Children.Add(statusText);
        statusText.Bind(TextBlock.TextProperty, new Binding("TestStatus"));
        statusText.Bind(Visual.IsVisibleProperty, new Binding("HasTestStatus"));
        statusText.Bind(TextBlock.ForegroundProperty, new Binding("TestStatusColor"));

        return row;
    }

    private Control BuildPrintDocTypeLabel()
    {
        var label = new TextBlock();
        // The converter is looked up by key when the label is built. If the lookup finds no
        // IValueConverter, the cast gives null and the text binding runs without a converter.
        label.Bind(TextBlock.TextProperty, new Binding
        {
            Converter = this.FindResource("PrintDocTypeLabel") as IValueConverter
        });
        return label;
    }

    /// <summary>
    /// Uses the same path-less binding as the document-type label, with the converter under the
    /// UiScaleLabel key.
    /// </summary>
    private Control BuildUiScaleLabel()
    {
        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding
        {
            Converter = this.FindResource("UiScaleLabel") as IValueConverter
        });
        return label;
    }
}
