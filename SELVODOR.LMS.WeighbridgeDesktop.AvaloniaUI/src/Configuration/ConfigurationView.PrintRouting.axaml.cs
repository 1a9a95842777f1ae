/*
 * Builds in code the card that displays one print-routing rule. The card holds two combo boxes for
 * transaction flow and stage, a remove button, a duplicate warning, a print-jobs header with an
 * add button, column labels, and a nested list of outputs. Plain bindings resolve against the rule
 * object set as the card's DataContext, so one tree shape serves every rule. Each output row is
 * built by BuildOutputItem, and theme colours are taken from resource lookups.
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
    private static partial class PrintRoutingTemplates
    {
        /// <summary>
        /// Returns a new control tree on every call, because each rule in the list needs its own
        /// instance; the returned Border is the root.
        /// </summary>
        public static Control BuildRuleItem()
        {
            var ruleBorder = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 10)
            };
            // Binding to the resource observable, instead of assigning a brush once, lets the
            // border colour follow the "BorderLight" resource when it resolves or changes.
            ruleBorder.Bind(Border.BorderBrushProperty, ruleBorder.GetResourceObservable("BorderLight"));

            var ruleStack = new StackPanel();
            ruleBorder.Child = ruleStack;

            var selectorGrid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 8),
                ColumnDefinitions = new ColumnDefinitions("*,12,*,12,Auto")
            };
            ruleStack.Children.Add(selectorGrid);

            var flowPanel = new StackPanel();
            Grid.SetColumn(flowPanel, 0);
            flowPanel.Children.Add(CreateFieldLabel("TRANSACTION FLOW"));
            flowPanel.Children.Add(CreateSelector("TransactionFlowOptions", "TransactionFlow"));
            selectorGrid.Children.Add(flowPanel);

            var stagePanel = new StackPanel();
            Grid.SetColumn(stagePanel, 2);
            stagePanel.Children.Add(CreateFieldLabel("STAGE"));
            stagePanel.Children.Add(CreateSelector("StageOptions", "Stage"));
            selectorGrid.Children.Add(stagePanel);

            var removeButton = new Button
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                Content = "Remove Rule",
                Padding = new Thickness(12, 6, 12, 6)
            };
            Grid.SetColumn(removeButton, 4);
            removeButton.Classes.Add("outline");
            // The command is read from the Tag of the nearest ancestor ItemsControl, so the rule
            // list that hosts this card must carry an object exposing
            // RemovePrintRoutingRuleCommand in its Tag.
            removeButton.Bind(Button.CommandProperty, new Binding("Tag.RemovePrintRoutingRuleCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            // A path-less binding passes the DataContext, the rule itself, as the parameter, so
            // the command knows which rule to remove.
            removeButton.Bind(Button.CommandParameterProperty, new Binding());
            selectorGrid.Children.Add(removeButton);

            var duplicateText = new TextBlock
            {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            };
            duplicateText.Bind(TextBlock.TextProperty, new Binding("DuplicateMessage"));
            // The warning is shown only while the rule reports IsDuplicate, so it takes no space
            // otherwise.
            duplicateText.Bind(Visual.IsVisibleProperty, new Binding("IsDuplicate"));
            duplicateText.Bind(TextBlock.ForegroundProperty, duplicateText.GetResourceObservable("RedDanger"));
            ruleStack.Children.Add(duplicateText);

            var jobsHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            ruleStack.Children.Add(jobsHeader);

            var addJobButton = new Button
            {
                Content = "＋ Add Print Job",
                Padding = new Thickness(10, 5, 10, 5),
                FontSize = 12
            };
            // The button is docked right and added before the title, so the title, added last,
            // fills the remaining width under the DockPanel's default last-child fill.
            DockPanel.SetDock(addJobButton, Dock.Right);
            addJobButton.Classes.Add("primaryYellow");
            addJobButton.Bind(Button.CommandProperty, new Binding("AddOutputCommand"));
            jobsHeader.Children.Add(addJobButton);

            var jobsTitle = new TextBlock
            {
                Text = "PRINT JOBS",
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            jobsTitle.Bind(TextBlock.ForegroundProperty, jobsTitle.GetResourceObservable("TextSecondary"));
            jobsHeader.Children.Add(jobsTitle);

            var jobsColumns = new Grid
            {
                Margin = new Thickness(0, 0, 0, 4),
                ColumnDefinitions = new ColumnDefinitions("160,12,*,12,70,12,90,12,30")
            };
            ruleStack.Children.Add(jobsColumns);

            var documentTypeLabel = CreateFieldLabel("DOCUMENT TYPE");
            Grid.SetColumn(documentTypeLabel, 0);
            jobsColumns.Children.Add(documentTypeLabel);

            var printerLabel = CreateFieldLabel("PRINTER ID");
            Grid.SetColumn(printerLabel, 2);
            jobsColumns.Children.Add(printerLabel);

            var copiesLabel = CreateFieldLabel("COPIES");
            Grid.SetColumn(copiesLabel, 4);
            jobsColumns.Children.Add(copiesLabel);

            var outputsList = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildOutputItem())
            };
            outputsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Outputs"));
            // Setting Tag to the rule lets descendants reach it through an ancestor ItemsControl
            // lookup, the same way the remove button reaches the list's Tag.
            outputsList.Bind(Control.TagProperty, new Binding());
            ruleStack.Children.Add(outputsList);

            return ruleBorder;
        }

        private static TextBlock CreateFieldLabel(string text)
        {
            var label = new TextBlock { Text = text };
            label.Classes.Add("fieldLabel");
            return label;
        }

        /// <summary>
        /// Binds the item list one way and the selection two way, so picking an entry writes
        /// straight back to the rule property named by selectedPath.
        /// </summary>
        private static ComboBox CreateSelector(string itemsPath, string selectedPath)
        {
            var comboBox = new ComboBox();
            comboBox.Classes.Add("stdCombo");
            comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
            comboBox.Bind(ComboBox.SelectedItemProperty, new Binding(selectedPath) { Mode = BindingMode.TwoWay });
            return comboBox;
        }
    }
}
