/*
 * Builds in code the card that edits one printer slot: an identity row, four settings rows for
 * particular printer kinds, and a row of test buttons with a status line. None of the bindings
 * names a source, so each resolves against the card's inherited DataContext, which must be the
 * slot's view model. The only exception is the remove button, which looks up to the enclosing
 * ItemsControl for its command. Each kind-specific row shows or hides itself through a boolean on
 * the slot. The private helpers pair a caption with a bound editor and place the pair in a grid
 * column.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Configuration;

public partial class ConfigurationView : UserControl
{
    private partial class PrinterSlotTemplates
    {
        /// <summary>Card for one printer slot: identity row, the settings of the chosen kind, and the test buttons.</summary>
        public static Control BuildPrinterSlot()
        {
            var card = new Border
            {
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 8),
                Margin = new Thickness(0, 0, 0, 6),
            };
            // Bound through a resource observable rather than read once, so the brush resolves
            // after the card joins a tree that defines BorderLight and follows any later change to
            // that resource.
            card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("BorderLight"));

            var rows = new StackPanel();
            card.Child = rows;

            // Rows stack top to bottom in this order. The four rows built by Section collapse
            // whenever their flag is false, so hidden kinds take no space.
            rows.Children.Add(BuildIdentityRow());
            rows.Children.Add(BuildNetworkRow());
            rows.Children.Add(BuildThermalRow());
            rows.Children.Add(BuildSpoolerRow());
            rows.Children.Add(BuildRenderedFormRow());
            rows.Children.Add(BuildTestRow());

            return card;
        }

        private static Grid BuildIdentityRow()
        {
            // The printer ID takes the remaining width. The "12" columns are gutters, so Field is
            // given indices 0, 2 and 4, and the remove button goes in the 30-wide column 6.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,160,12,160,12,30") };

            grid.Children.Add(Field("PRINTER ID", EditBox("PrinterId"), 0));
            grid.Children.Add(Field("TYPE", Picker("TypeOptions", "Type", "stdCombo"), 2));
            grid.Children.Add(Field("CONNECTION", Picker("ConnectionOptions", "Connection", "stdCombo"), 4));

            var remove = new Button
            {
                Content = "✕",
                Width = 28,
                Height = 28,
                Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 16, 0, 0),
            };
            Grid.SetColumn(remove, 6);
            remove.Classes.Add("outline");
            // The command lives on the list's view model, the slot itself is the parameter.
            remove.Bind(Button.CommandProperty, new Binding("DataContext.RemovePrinterCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
            });
            // An empty Binding binds to the DataContext itself, so the command receives this
            // card's slot view model as its parameter.
            remove.Bind(Button.CommandParameterProperty, new Binding());
            ToolTip.SetTip(remove, "Remove printer");
            grid.Children.Add(remove);

            return grid;
        }

        private static Grid BuildNetworkRow()
        {
            // Shown only while the slot's IsNetwork is true.
            var grid = Section("IsNetwork", "*,12,90,12,130");

            var ip = EditBox("Ip");
            ToolTip.SetTip(ip, "Printer IP address");
            grid.Children.Add(Field("IP ADDRESS", ip, 0));
            grid.Children.Add(Field("PORT", EditBox("Port"), 2));
            grid.Children.Add(Field("PAPER WIDTH (mm)", EditBox("PaperWidthMm"), 4));

            return grid;
        }

        private static Grid BuildThermalRow()
        {
            // This row binds FontWeight, LeftMarginMm and TextSizePercent, the same paths the
            // rendered-form row uses, so both rows edit the same slot values and only their
            // captions and tooltips differ.
            var grid = Section("IsThermal", "140,12,130,12,140,*");

            var weight = WidePicker("FontWeightOptions", "FontWeight");
            ToolTip.SetTip(weight, "A thermal head has two weights: Bold holds emphasis on for the whole slip, Bolder adds double-strike on top");
            grid.Children.Add(Field("THICKNESS", weight, 0));

            var leftMargin = EditBox("LeftMarginMm");
            ToolTip.SetTip(leftMargin, "Indents every line, for a head that clips the first characters off the left edge. 0–20 mm.");
            grid.Children.Add(Field("LEFT MARGIN (mm)", leftMargin, 2));

            var textSize = WidePicker("TextSizeOptions", "TextSizePercent");
            ToolTip.SetTip(textSize, "A thermal head has three sizes only. Below 125% prints its normal size, 125% to 170% doubles the height, 175% and up doubles the width too — half as many characters fit, so long values wrap.");
            // The template ignores both arguments and builds a fresh control for each item.
            // Avalonia then sets the item as that control's DataContext.
            textSize.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildThermalTextSizeItem());
            grid.Children.Add(Field("TEXT SIZE", textSize, 4));

            return grid;
        }

        private static Grid BuildSpoolerRow()
        {
            // No column string, so the grid keeps one implicit column and the field sits in column
            // 0.
            var grid = Section("IsSpooler");

            // Free text with suggestions, so a spooler name that is not in SpoolerNameOptions can
            // still be typed.
            var spooler = Suggest("SpoolerName", "SpoolerNameOptions");
            ToolTip.SetTip(spooler, "e.g. EPSON LX-310 or Microsoft Print to PDF");
            grid.Children.Add(Field("WINDOWS SPOOLER NAME", spooler, 0));

            return grid;
        }

        private static Grid BuildRenderedFormRow()
        {
            // There are 15 columns: eight fields at even indices 0 to 14 with 12-unit gutters
            // between them, and the font field takes whatever width is left.
            var grid = Section("IsRenderedForm", "*,12,140,12,110,12,110,12,120,12,120,12,110,12,120");

            var font = Suggest("FontFamily", "FontFamilyOptions");
            // While the box is empty, the watermark shows DesignedFontFamily, the font the form
            // itself specifies.
            font.Bind(AutoCompleteBox.WatermarkProperty, new Binding("DesignedFontFamily"));
            ToolTip.SetTip(font, "Leave empty to keep the font the form is drawn with");
            grid.Children.Add(Field("FONT", font, 0));

            var weight = WidePicker("FontWeightOptions", "FontWeight");
            ToolTip.SetTip(weight, "Bolder lifts each line one step from what the form asks, so its own emphasis survives");
            grid.Children.Add(Field("THICKNESS", weight, 2));

            grid.Children.Add(Field("LEFT MARGIN (mm)", EditBox("LeftMarginMm"), 4));
            grid.Children.Add(Field("TOP MARGIN (mm)", EditBox("TopMarginMm"), 6));

            var paper = Suggest("PaperName", "PaperSizeOptions");
            paper.Watermark = "as designed";
            ToolTip.SetTip(paper, "Leave empty for A4 on the Surat Jalan and the rendered height on a receipt");
            grid.Children.Add(Field("PAPER SIZE", paper, 8));

            var renderMode = WidePicker("RenderModeOptions", "RenderMode");
            ToolTip.SetTip(renderMode, "Text draws the Surat Jalan straight onto the page — darker and faster on a dot matrix. Image sends the form as a picture.");
            grid.Children.Add(Field("SEND AS", renderMode, 10));

            var orientation = WidePicker("OrientationOptions", "Orientation");
            ToolTip.SetTip(orientation, "Auto lets the document choose — Surat Jalan landscape, receipt portrait");
            grid.Children.Add(Field("ORIENTATION", orientation, 12));

            var textSize = WidePicker("TextSizeOptions", "TextSizePercent");
            ToolTip.SetTip(textSize, "Enlarges every line on the form, 100% to 200% of its designed size. The paper does not grow with it, so long values wrap onto more lines.");
            // Uses BuildFormTextSizeItem rather than the thermal builder, so the same
            // TextSizeOptions list is drawn differently in the two rows.
            textSize.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildFormTextSizeItem());
            grid.Children.Add(Field("TEXT SIZE", textSize, 14));

            return grid;
        }

        private static StackPanel BuildTestRow()
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 10, 0, 0),
                Spacing = 8,
            };

            // Unlike the remove command, these commands resolve on the slot's own view model, so
            // each card tests only its own printer.
            row.Children.Add(TestButton("Test Connection", "TestConnectionCommand", "Check that the printer is reachable"));
            row.Children.Add(TestButton("Print Sample", "PrintSampleCommand", "Print a sample weigh slip through this printer"));

            var status = new TextBlock
            {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The text is hidden unless HasTestStatus is true. TestStatusColor must give a value
            // that Foreground accepts.
            status.Bind(TextBlock.TextProperty, new Binding("TestStatus"));
            status.Bind(Visual.IsVisibleProperty, new Binding("HasTestStatus"));
            status.Bind(TextBlock.ForegroundProperty, new Binding("TestStatusColor"));
            row.Children.Add(status);

            return row;
        }

        /// <summary>
        /// Outline button whose command comes from the slot's view model by property path. The
        /// extra "test" class lets styles single out these buttons.
        /// </summary>
        private static Button TestButton(string caption, string commandPath, string tip)
        {
            var button = new Button { Content = caption };
            button.Classes.Add("outline");
            button.Classes.Add("test");
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            ToolTip.SetTip(button, tip);
            return button;
        }

        /// <summary>
        /// The top margin of 8 separates this section from the row above. When columns is null, the
        /// grid keeps its single default column.
        /// </summary>
        private static Grid Section(string visibleWhen, string? columns = null)
        {
            var grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            grid.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
            if (columns != null)
            {
                grid.ColumnDefinitions = new ColumnDefinitions(columns);
            }
            return grid;
        }

        /// <summary>
        /// Puts a caption above the editor and places the whole stack in the given column. Callers
        /// pass even indices so the odd gutter columns stay empty.
        /// </summary>
        private static StackPanel Field(string label, Control editor, int column)
        {
            var panel = new StackPanel();
            Grid.SetColumn(panel, column);

            var caption = new TextBlock { Text = label };
            caption.Classes.Add("fieldLabel");
            panel.Children.Add(caption);
            panel.Children.Add(editor);

            return panel;
        }

        /// <summary>
        /// A two-way binding, so edits in the text box flow back into the slot's property as well
        /// as showing its value.
        /// </summary>
        private static TextBox EditBox(string path)
        {
            var box = new TextBox();
            box.Classes.Add("editField");
            box.Bind(TextBox.TextProperty, TwoWay(path));
            return box;
        }

        /// <summary>
        /// The options list and the selected value come from two separate paths. Only the selection
        /// writes back to the slot.
        /// </summary>
        private static ComboBox Picker(string optionsPath, string selectedPath, string styleClass)
        {
            var combo = new ComboBox();
            combo.Classes.Add(styleClass);
            combo.Bind(ItemsControl.ItemsSourceProperty, new Binding(optionsPath));
            combo.Bind(ComboBox.SelectedItemProperty, TwoWay(selectedPath));
            return combo;
        }

        /// <summary>
        /// Stretches to fill its column and uses the editField class. The identity row instead uses
        /// Picker with stdCombo and default alignment.
        /// </summary>
        private static ComboBox WidePicker(string optionsPath, string selectedPath)
        {
            var combo = Picker(optionsPath, selectedPath, "editField");
            combo.HorizontalAlignment = HorizontalAlignment.Stretch;
            return combo;
        }

        private static AutoCompleteBox Suggest(string textPath, string optionsPath)
        {
            var box = new AutoCompleteBox();
            box.Classes.Add("editField");
            box.Bind(AutoCompleteBox.TextProperty, TwoWay(textPath));
            box.Bind(AutoCompleteBox.ItemsSourceProperty, new Binding(optionsPath));
            // With Contains filtering and a minimum prefix length of zero, suggestions are offered
            // even for empty text, and a fragment matches anywhere in an option. For example,
            // typing "310" would match an option "EPSON LX-310".
            box.FilterMode = AutoCompleteFilterMode.Contains;
            box.MinimumPrefixLength = 0;
            return box;
        }

        /// <summary>
        /// Every editable value in the card goes through this helper, so all user edits write back
        /// to the slot.
        /// </summary>
        private static Binding TwoWay(string path) => new Binding(path) { Mode = BindingMode.TwoWay };
    }
}
