using CommunityToolkit.Mvvm.ComponentModel;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.History;

/// <summary>
/// One row of the print-history reprint-options list — a selectable
/// <see cref="PrintDocType"/>. <see cref="IsSelected"/> holds the checkbox state.
/// </summary>
public sealed partial class ReprintChoiceViewModel : ObservableObject
{
    /// <summary>Whether this source is part of the reprint request (checkbox state).</summary>
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>One selectable doc kind for the print-history reprint sheet.</summary>
    public ReprintChoiceViewModel(PrintDocType docType)
    {
        // DocType is get-only, so a row always refers to the same document kind; only IsSelected
        // changes.
        DocType = docType;
        // The label is resolved once here and never changes after construction, so a label-text
        // change elsewhere only shows up in rows built after it.
        Label = PrintDocTypeLabels.For(docType);
    }

    /// <summary>The document kind this row would reprint.</summary>
    public PrintDocType DocType { get; }

    /// <summary>The operator-facing label shown next to the checkbox.</summary>
    public string Label { get; }
}
