/*
 * Builds a one-table A4 PDF from caller-supplied headers and string rows, writes it to a
 * timestamped file in the temp folder and opens it with the system's default handler. The page
 * header shows the shop name, report title and generation time. The table has one equal-width
 * column per header, rows with alternating backgrounds, and an optional summary line below.
 */
using System.Diagnostics;
using System.IO;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace DorneLor.Printing;

/// <summary>Builds a simple tabular A4 PDF report (stock report, etc) and opens it.</summary>
public static class ReportPdf
{
    public static void Open(string title, string[] headers, IReadOnlyList<string[]> rows, string? summary = null)
    {
        QuestPDF.Settings.License = LicenseType.Community;
        var shop = string.IsNullOrWhiteSpace(Session.Company.ShopName) ? "My shop" : Session.Company.ShopName;
        // The timestamp has one-second resolution, so two reports created within the same second
        // get the same file path.
        var path = Path.Combine(Path.GetTempPath(), $"myshop-{DateTime.Now:yyyyMMddHHmmss}.pdf");

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(18);
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Segoe UI"));

                page.Header().Column(col =>
                {
                    col.Item().Text(shop).FontSize(16).SemiBold();
                    col.Item().Text(title).FontSize(12).FontColor("#4F7CFF");
                    col.Item().Text(DateTime.Now.ToString("dd-MM-yyyy HH:mm")).FontSize(8).FontColor("#6B7280");
                    col.Item().PaddingBottom(6);
                });

                page.Content().Column(col =>
                {
                    col.Item().Table(table =>
                    {
                        // One relative column per header gives every column an equal share of the
                        // page width.
                        table.ColumnsDefinition(def => { foreach (var _ in headers) def.RelativeColumn(); });
                        table.Header(h =>
                        {
                            foreach (var hd in headers)
                                h.Cell().Background("#4F7CFF").Padding(4).Text(hd).FontColor("#FFFFFF").SemiBold();
                        });
                        var n = 0;
                        // Cells fill the grid in order and wrap after headers.Length cells. Each
                        // row must have exactly that many entries, or the cells after it shift
                        // into the wrong columns.
                        foreach (var r in rows)
                        {
                            // The row counter starts at 0, so the first data row gets the tinted
                            // background and rows alternate from there.
                            var bg = n++ % 2 == 0 ? "#F8FAFC" : "#FFFFFF";
                            foreach (var c in r)
                                table.Cell().Background(bg).BorderBottom(0.4f).BorderColor("#E5E7EB").Padding(3).Text(c ?? "");
                        }
                    });
                    if (!string.IsNullOrWhiteSpace(summary))
                        col.Item().PaddingTop(10).Text(summary).SemiBold();
                });

                page.Footer().AlignCenter().Text("My shop").FontSize(8).FontColor("#9CA3AF");
            });
        }).GeneratePdf(path);

        // UseShellExecute is needed to open a document path with its associated application rather
        // than run it as an executable.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
