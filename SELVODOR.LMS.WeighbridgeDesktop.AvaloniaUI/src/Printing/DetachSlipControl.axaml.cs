/*
 * Shows a weighment slip's detach section, rebuilding its weight-block list from the data context
 * and document type whenever either changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using System.Collections.Generic;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Printing;

public partial class DetachSlipControl : UserControl
{
    private PrintDocType _docType;

    public DetachSlipControl()
    {
        InitializeComponent();
        // Every data context change re-renders the logo and refills the blocks.
        DataContextChanged += (_, _) =>
        {
            SlipLogo.Render(this, "LogoImage");
            FillWeightBlocks();
        };
    }

    public PrintDocType DocType
    {
        get => _docType;
        set
        {
            _docType = value;
            // Refills right away, so a type change shows even when the data context stays the
            // same.
            FillWeightBlocks();
        }
    }

    private void FillWeightBlocks()
    {
        var items = this.FindControl<ItemsControl>("WeightBlocks");
        if (items is null) return;
        // A data context that is not slip data clears the list. Missing detach info falls back to
        // a default instance.
        items.ItemsSource = DataContext is WeighmentSlipData d
            ? DetachWeightBlock.For(d.Detach ?? new DetachSlipInfo(), _docType)
            : new List<DetachWeightBlock>();
    }
}
