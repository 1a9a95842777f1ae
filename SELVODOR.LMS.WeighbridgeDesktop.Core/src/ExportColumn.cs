using System;

namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

/// <summary>
/// One column of an export: its header and how to read the cell value from a row.
/// </summary>
public sealed class ExportColumn<T>
{
    public string Header { get; init; } = string.Empty;

    /// <summary>
    /// By default every cell reads null, so a column with no Value set exports blank.
    /// </summary>
    public Func<T, object?> Value { get; init; } = _ => null;
}
