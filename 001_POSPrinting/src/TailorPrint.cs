/*
 * Produces a self-contained A4 HTML page for a tailor order, as either a customer copy or a
 * cutting slip, for printing from a browser. Both public methods call Document with a copy title,
 * a heading and the cutting flag. Document appends the embedded stylesheet, banner, order and
 * customer boxes, measurement table, options, notes and sign-off block to one StringBuilder in
 * page order. Every value taken from the order or the shop passes through H for HTML encoding. The
 * cutting flag decides which sections and money rows appear.
 */
using System.Net;
using System.Text;
using System.Linq;
using POS.Core.Entities;
using POS.Core.Enums;

namespace POS.Printing;

/// <summary>A4 customer and cutting copies (browser print).</summary>
public static class TailorPrint
{
    /// <summary>
    /// The .sheet width of 186 mm fills the A4 width of 210 mm less the two 12 mm page margins.
    /// When printing, it switches to auto width.
    /// </summary>
    private const string Css =
        "@page { size: A4 portrait; margin: 12mm; }\n" +
        "html, body { margin: 0; padding: 0; background: #fff; }\n" +
        "body { font-family: 'Segoe UI', Arial, sans-serif; font-size: 12.5px; color: #111; }\n" +
        ".sheet { width: 186mm; margin: 0 auto; }\n" +
        ".banner { text-align: center; border: 2px solid #111; padding: 8px 10px 10px; margin-bottom: 10px; }\n" +
        ".banner .shop { font-size: 22px; font-weight: 800; letter-spacing: .3px; }\n" +
        ".banner .addr { font-size: 11.5px; color: #333; margin-top: 3px; line-height: 1.4; }\n" +
        ".banner .title { margin-top: 8px; font-size: 15px; font-weight: 800; letter-spacing: 2.2px; }\n" +
        ".meta { display: grid; grid-template-columns: 1fr 1fr; gap: 10px; margin-bottom: 10px; }\n" +
        ".box { border: 1px solid #222; padding: 8px 10px; }\n" +
        ".box h3 { margin: 0 0 6px; font-size: 11px; letter-spacing: 1.4px; border-bottom: 1px solid #111; padding-bottom: 3px; }\n" +
        ".row { display: flex; gap: 8px; padding: 2px 0; }\n" +
        ".k { width: 38%; color: #444; font-weight: 600; }\n" +
        ".v { flex: 1; font-weight: 700; }\n" +
        ".due { color: #b91c1c; font-size: 15px; }\n" +
        ".del { background: #fff8d6; border: 1.5px solid #111; padding: 6px 8px; margin-top: 6px; font-weight: 800; }\n" +
        "h2 { margin: 12px 0 6px; font-size: 12px; letter-spacing: 1.6px; border-bottom: 1px solid #111; padding-bottom: 3px; }\n" +
        "table.grid { width: 100%; border-collapse: collapse; }\n" +
        "table.grid th, table.grid td { border: 1px solid #222; padding: 5px 7px; text-align: left; }\n" +
        "table.grid th { background: #f3f3f3; font-size: 11px; }\n" +
        ".opts { display: grid; grid-template-columns: 1fr 1fr; gap: 4px 16px; }\n" +
        ".opt { padding: 2px 0; }\n" +
        ".boxmark { display: inline-block; width: 12px; height: 12px; border: 1.4px solid #111; margin-right: 7px; vertical-align: -1px; text-align: center; font-size: 10px; line-height: 11px; font-weight: 800; }\n" +
        ".notes { min-height: 42px; border: 1px solid #222; padding: 7px 9px; white-space: pre-wrap; }\n" +
        ".signs { display: grid; grid-template-columns: 1fr 1fr 1fr; gap: 18px; margin-top: 28px; }\n" +
        ".signs.two { grid-template-columns: 1fr 1fr; }\n" +
        ".signs > div { border-top: 1px solid #111; padding-top: 6px; text-align: center; font-size: 11px; font-weight: 700; }\n" +
        ".foot { margin-top: 14px; border-top: 1.5px dashed #111; padding-top: 8px; text-align: center; font-size: 11px; font-weight: 800; letter-spacing: 1.6px; }\n" +
        "@media print { .sheet { width: auto; } }";

    /// <summary>
    /// The customer copy shows status, totals and only the selected options.
    /// </summary>
    public static string CustomerCopy(TailorOrderDetail o, Company shop) =>
        Document("CUSTOMER COPY", "TAILOR ORDER", o, shop, cutting: false);

    /// <summary>
    /// The cutting slip drops status and money, lists all options and adds fabric and sign-off
    /// fields.
    /// </summary>
    public static string CuttingSlip(TailorOrderDetail o, Company shop) =>
        Document("CUTTING COPY", "TAILOR CUTTING SLIP", o, shop, cutting: true);

    private static string Document(string copyTitle, string heading, TailorOrderDetail o, Company shop, bool cutting)
    {
        // Uses the same "My shop" fallback as the thermal slip.
        var shopName = string.IsNullOrWhiteSpace(shop.ShopName) ? "My shop" : shop.ShopName.Trim();
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html><head><meta charset='utf-8'><title>");
        // The page title is the order number and the copy name joined by a middle dot.
        sb.Append(H(o.OrderNo)).Append(" · ").Append(H(copyTitle)).Append("</title><style>");
        sb.Append(Css);
        sb.Append("</style></head><body><div class='sheet'>");
        sb.Append("<div class='banner'><div class='shop'>").Append(H(shopName)).Append("</div>");
        sb.Append("<div class='addr'>");
        // Address and mobile share one banner line, joined by a spaced middle dot. The line is
        // encoded after joining, and an empty list leaves the div empty.
        var shopLines = new List<string>();
        if (!string.IsNullOrWhiteSpace(shop.Address)) shopLines.Add(shop.Address.Trim());
        if (!string.IsNullOrWhiteSpace(shop.Mobile)) shopLines.Add("Tel: " + shop.Mobile.Trim());
        sb.Append(H(string.Join("  ·  ", shopLines)));
        sb.Append("</div><div class='title'>").Append(H(heading)).Append("</div></div>");

        sb.Append("<div class='meta'><div class='box'><h3>ORDER</h3>");
        Line(sb, "Order No", o.OrderNo);
        // Dates on this page use a three-letter month name rather than the numeric thermal format.
        Line(sb, "Order date", o.CreatedAt.ToString("dd-MMM-yyyy"));
        // Garment is not replaced by a dash when empty, and neither is the customer name; H turns
        // null into an empty string, so the cell stays blank.
        Line(sb, "Garment", o.CategoryName);
        // Shows at least 1 pcs, as on the thermal slip.
        Line(sb, "Qty", $"{Math.Max(1, o.Qty)} pcs");
        if (!cutting)
            Line(sb, "Status", EnumText.TailorStatus(o.Status));
        // The delivery date sits in its own highlighted box and shows a dash when missing.
        sb.Append("<div class='del'>Delivery date: ")
            .Append(H(o.DeliveryDate?.ToString("dd-MMM-yyyy") ?? "—"))
            .Append("</div></div>");
        sb.Append("<div class='box'><h3>CUSTOMER</h3>");
        Line(sb, "Name", o.CustomerName);
        Line(sb, "Mobile", string.IsNullOrWhiteSpace(o.Mobile) ? "—" : o.Mobile);
        Line(sb, "Address", string.IsNullOrWhiteSpace(o.Address) ? "—" : o.Address);
        if (!cutting)
        {
            Line(sb, "Total", Money(o.Total));
            Line(sb, "Advance", Money(o.Advance));
            // The Due row is written directly instead of through Line so that it carries the due
            // class, which prints it red and larger.
            sb.Append("<div class='row'><div class='k'>Due</div><div class='v due'>")
                .Append(H(Money(o.Due))).Append("</div></div>");
        }
        sb.Append("</div></div>");

        sb.Append("<h2>MEASUREMENT</h2>");
        if (o.Measurements.Count == 0)
            sb.Append("<div class='notes'>No measurements saved.</div>");
        else
        {
            sb.Append("<table class='grid'><thead><tr><th>Field</th><th>Value</th><th>Field</th><th>Value</th></tr></thead><tbody>");
            // Fills each table row with two name-value pairs. For example, 5 measurements give
            // rows for items 0–1, 2–3 and 4, and the last row is padded with two empty cells.
            for (var i = 0; i < o.Measurements.Count; i += 2)
            {
                var a = o.Measurements[i];
                sb.Append("<tr><td>").Append(H(a.Name)).Append("</td><td>").Append(H(DisplayValue(a.Value))).Append("</td>");
                if (i + 1 < o.Measurements.Count)
                {
                    var b = o.Measurements[i + 1];
                    sb.Append("<td>").Append(H(b.Name)).Append("</td><td>").Append(H(DisplayValue(b.Value))).Append("</td>");
                }
                else
                    sb.Append("<td></td><td></td>");
                sb.Append("</tr>");
            }
            sb.Append("</tbody></table>");
        }

        // Selects options the same way as the thermal version: all options on the cutting slip,
        // only selected ones on the customer copy.
        var optionRows = cutting
            ? o.Options
            : o.Options.Where(x => x.Selected).ToList();
        sb.Append("<h2>").Append(cutting ? "EXTRA OPTIONS" : "SELECTED OPTIONS").Append("</h2>");
        if (optionRows.Count == 0)
            sb.Append("<div class='notes'>None</div>");
        else
        {
            sb.Append("<div class='opts'>");
            foreach (var opt in optionRows)
            {
                // A selected option gets a check mark inside its box, and an unselected one, seen
                // only on the cutting slip, gets an empty box.
                var mark = opt.Selected ? "✓" : "";
                sb.Append("<div class='opt'><span class='boxmark'>").Append(mark)
                    .Append("</span>").Append(H(opt.Name));
                if (!string.IsNullOrWhiteSpace(opt.Note))
                    sb.Append(" — ").Append(H(opt.Note));
                sb.Append("</div>");
            }
            sb.Append("</div>");
        }

        sb.Append("<h2>").Append(cutting ? "CUTTING NOTES" : "NOTES").Append("</h2>");
        // The notes box uses pre-wrap, so line breaks in the notes survive encoding. Empty notes
        // give &nbsp;.
        sb.Append("<div class='notes'>").Append(NoteHtml(o.Notes)).Append("</div>");

        if (cutting)
        {
            // The fabric lines are underscore placeholders, and the signature row has three
            // columns here against two on the customer copy.
            sb.Append("<h2>FABRIC / CUTTING</h2><div class='box'>");
            Line(sb, "Fabric", "______________________________");
            Line(sb, "Color", "______________________________");
            Line(sb, "Fabric ref", "______________________________");
            sb.Append("</div><div class='signs'><div>Cutting by</div><div>Cutting date</div><div>Checked by</div></div>");
        }
        else
        {
            sb.Append("<div class='signs two'><div>Customer signature</div><div>Shop stamp / signature</div></div>");
        }

        // The footer repeats the copy title and the order number.
        sb.Append("<div class='foot'>").Append(H(copyTitle)).Append(" · A4 · ").Append(H(o.OrderNo)).Append("</div>");
        sb.Append("</div></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Writes one label-value row, encoding both the label and the value.
    /// </summary>
    private static void Line(StringBuilder sb, string k, string v)
    {
        sb.Append("<div class='row'><div class='k'>").Append(H(k))
            .Append("</div><div class='v'>").Append(H(v)).Append("</div></div>");
    }

    /// <summary>
    /// Money on the A4 page uses the taka sign, while the thermal slip prints "Tk".
    /// </summary>
    private static string Money(decimal n) => "৳ " + n.ToString("N2");

    private static string DisplayValue(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();

    /// <summary>
    /// Notes are trimmed before encoding, so leading and trailing blank lines do not show in the
    /// pre-wrap box.
    /// </summary>
    private static string NoteHtml(string? notes) =>
        string.IsNullOrWhiteSpace(notes) ? "&nbsp;" : H(notes.Trim());

    /// <summary>
    /// Null becomes an empty string before WebUtility.HtmlEncode escapes characters such as &lt;,
    /// &gt;, &amp; and quotes.
    /// </summary>
    private static string H(string? s) => WebUtility.HtmlEncode(s ?? "");
}
