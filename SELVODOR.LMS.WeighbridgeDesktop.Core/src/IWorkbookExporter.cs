namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

/// <summary>
/// Writes an Excel workbook (.xlsx) — Core-side contract; the ClosedXML
/// implementation (<c>ClosedXmlWorkbookExporter</c>) lives in the AvaloniaUI
/// project (NuGet dependency, kept out of Core per the client-monorepo
/// rule). Every export in the app routes through
/// this, which always marks the workbook read-only (Excel's "open as
/// read-only" flag: users don't own an offline copy to modify —
/// the client spec's "exports are read-only backup copies" rule).
/// </summary>
public interface IWorkbookExporter
{
    /// <summary>
    /// The file at path is overwritten or created. Columns set the sheet's column order, and each
    /// row becomes one sheet row.
    /// </summary>
    void Write<T>(string path, string sheetName, IReadOnlyList<ExportColumn<T>> columns, IEnumerable<T> rows);
}
