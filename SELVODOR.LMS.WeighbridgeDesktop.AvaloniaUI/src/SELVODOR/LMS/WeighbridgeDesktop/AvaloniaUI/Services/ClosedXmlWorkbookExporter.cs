/*
 * Writes items to a one-sheet .xlsx workbook with ClosedXML: headers fill bold row 1, each item
 * fills one row from the columns' value accessors, then the columns are sized to their contents
 * and the file is saved.
 */
using ClosedXML.Excel;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Services;

/// <summary>Writes rows to one sheet of an .xlsx file: a bold header row, then one row per item.</summary>
public sealed class ClosedXmlWorkbookExporter : IWorkbookExporter
{
    public void Write<T>(string path, string sheetName, IReadOnlyList<ExportColumn<T>> columns, IEnumerable<T> rows)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add(sheetName);
        for (var c = 0; c < columns.Count; c++)
            sheet.Cell(1, c + 1).Value = columns[c].Header;
        sheet.Row(1).Style.Font.Bold = true;

        // ClosedXML cells are 1-based and row 1 holds the headers, so the third item lands in row
        // 4.
        var r = 2;
        foreach (var row in rows)
        {
            for (var c = 0; c < columns.Count; c++)
                sheet.Cell(r, c + 1).Value = XLCellValue.FromObject(columns[c].Value(row));
            r++;
        }
        sheet.Columns().AdjustToContents();
        workbook.SaveAs(path);
    }
}
