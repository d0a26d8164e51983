/*
 * Writes a report into one worksheet: the bold title in A1, bold headers on row 3, data from row
 * 4, and an optional summary after the last row. It then saves the file to the chosen path and
 * opens it with the program Windows links to .xlsx. Cancelling the dialog writes nothing.
 */
using System.Diagnostics;
using ClosedXML.Excel;
using Microsoft.Win32;

namespace DorneLor.Ui;

/// <summary>Saves a report's header and rows to an .xlsx file the user picks, then opens it.</summary>
public static class ReportExcelExport
{
    public static void Save(string title, string[] headers, IEnumerable<string[]> rows, string? summary = null)
    {
        var dialog = new SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = $"{title} {DateTime.Now:yyyyMMdd}.xlsx", Title = "Save " + title };
        if (dialog.ShowDialog() != true) return;
        using var book = new XLWorkbook();
        var sheet = book.Worksheets.Add("Report");
        sheet.Cell(1, 1).Value = title;
        sheet.Cell(1, 1).Style.Font.Bold = true;
        for (var c = 0; c < headers.Length; c++)
        {
            sheet.Cell(3, c + 1).Value = headers[c];
            sheet.Cell(3, c + 1).Style.Font.Bold = true;
        }
        var r = 4;
        foreach (var row in rows)
        {
            // A row may hold more or fewer cells than there are headers, and a null cell is
            // written as an empty string.
            for (var c = 0; c < row.Length; c++) sheet.Cell(r, c + 1).Value = row[c] ?? "";
            r++;
        }
        // With two data rows, r is 6 after the loop, so the summary goes in row 7 and row 6 stays
        // empty. With no rows, it goes in row 5.
        if (!string.IsNullOrWhiteSpace(summary)) sheet.Cell(r + 1, 1).Value = summary;
        sheet.Columns().AdjustToContents();
        book.SaveAs(dialog.FileName);
        Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
    }
}
