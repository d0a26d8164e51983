/*
 * Lays out a tailor order as a list of fixed-width text lines, then joins them for an on-screen
 * preview or wraps them in ESC/POS commands for a thermal printer, so both show the same content.
 * The cutting flag switches between a customer copy, which has status and money, and a cutting
 * slip, which lists all options and adds blank fabric and sign-off fields. Build centers the shop
 * header and left-aligns the rest, relying on HeaderLineCount to count exactly the header lines
 * that TextLines produces. A QR code with a short order summary, followed by a feed and a cut,
 * ends the printout.
 */
using System.Text;
using System.Linq;
using POS.Core.Entities;
using POS.Core.Enums;

namespace POS.Printing;

/// <summary>80mm thermal tailor receipt (ESC/POS bytes).</summary>
public static class EscPosTailor
{
    /// <summary>Plain text from the same lines as <see cref="Build"/> — for on-screen preview.</summary>
    public static string PreviewText(Company shop, TailorOrderDetail order, bool cutting, int paperMm = 80)
    {
        // Uses the same 32/48 column rule as Build, so preview line breaks match the printed slip.
        var cols = paperMm <= 58 ? 32 : 48;
        return string.Join("\n", TextLines(shop, order, cutting, cols));
    }

    /// <summary>
    /// The default paperMm of 80 gives 48 columns.
    /// </summary>
    public static byte[] Build(Company shop, TailorOrderDetail order, bool cutting, int paperMm = 80)
    {
        var bytes = new List<byte>();
        var cols = paperMm <= 58 ? 32 : 48;
        void Text(string value) => bytes.AddRange(Encoding.UTF8.GetBytes(value));
        void Cmd(params byte[] cmd) => bytes.AddRange(cmd);

        Cmd(0x1B, 0x40); // init
        var headLines = TextLines(shop, order, cutting, cols);
        var headLen = HeaderLineCount(shop, cols);
        for (var i = 0; i < headLines.Count; i++)
        {
            if (i == 0) Cmd(0x1B, 0x61, 0x01); // center header lines
            else if (i == headLen) Cmd(0x1B, 0x61, 0x00); // left for rest
            Text(headLines[i] + "\n");
        }

        // Re-centers for the QR code after the left-aligned body.
        Cmd(0x1B, 0x61, 0x01);
        AppendQr(bytes, QrText(shop, order, cutting), paperMm <= 58 ? (byte)2 : (byte)3);
        Text("\n");
        Cmd(0x1B, 0x64, 0x05);
        Cmd(0x1D, 0x56, 0x41, 0x18);
        return bytes.ToArray();
    }

    /// <summary>
    /// Must mirror the header part of TextLines: shop name, wrapped address, mobile, email, heading
    /// and copy caption. Changing one without the other shifts the point where alignment switches.
    /// </summary>
    private static int HeaderLineCount(Company shop, int cols)
    {
        var n = 3; // shop, heading, copy caption
        // The address counts as the lines TextLines wraps it into.
        var address = new List<string>();
        if (!string.IsNullOrWhiteSpace(shop.Address)) Wrap(address, shop.Address.Trim(), cols);
        n += address.Count;
        if (!string.IsNullOrWhiteSpace(shop.Mobile)) n++;
        if (!string.IsNullOrWhiteSpace(shop.Email)) n++;
        return n;
    }

    /// <summary>
    /// Builds every line of the slip in print order, where o is the order. Each section is
    /// separated by a dotted rule as wide as the paper.
    /// </summary>
    private static List<string> TextLines(Company shop, TailorOrderDetail o, bool cutting, int cols)
    {
        var rule = new string('.', cols);
        // A blank shop name prints as "My shop", and QrText uses the same fallback.
        var shopName = string.IsNullOrWhiteSpace(shop.ShopName) ? "My shop" : shop.ShopName.Trim();
        var heading = cutting ? "TAILOR CUTTING SLIP" : "TAILOR ORDER";
        var copyCaption = cutting ? "CUTTING COPY" : "CUSTOMER COPY";
        var lines = new List<string> { shopName };
        if (!string.IsNullOrWhiteSpace(shop.Address))
            Wrap(lines, shop.Address.Trim(), cols);
        if (!string.IsNullOrWhiteSpace(shop.Mobile))
            lines.Add("Mobile: " + shop.Mobile.Trim());
        if (!string.IsNullOrWhiteSpace(shop.Email))
            lines.Add(shop.Email.Trim());
        lines.Add(heading);
        lines.Add(copyCaption);
        lines.Add(rule);

        Kv(lines, cols, "Order No", o.OrderNo);
        Kv(lines, cols, "Order date", o.CreatedAt.ToString("dd-MM-yyyy"));
        Kv(lines, cols, "Garment", Blank(o.CategoryName));
        // Qty shows at least 1, so a quantity of 0 or below prints as "1 pcs".
        Kv(lines, cols, "Qty", $"{Math.Max(1, o.Qty)} pcs");
        // Status and the money block appear only on the customer copy.
        if (!cutting)
            Kv(lines, cols, "Status", EnumText.TailorStatus(o.Status));
        // A missing delivery date prints as a dash.
        Kv(lines, cols, "Delivery", o.DeliveryDate?.ToString("dd-MM-yyyy") ?? "—");

        lines.Add(rule);
        Kv(lines, cols, "Customer", Blank(o.CustomerName));
        Kv(lines, cols, "Mobile", Blank(o.Mobile));
        Kv(lines, cols, "Address", Blank(o.Address));
        if (!cutting)
        {
            Kv(lines, cols, "Total", Money(o.Total));
            Kv(lines, cols, "Advance", Money(o.Advance));
            Kv(lines, cols, "Due", Money(o.Due));
        }

        lines.Add(rule);
        lines.Add("MEASUREMENT");
        // Measurements print in stored order as name-value lines, with a blank value shown as a
        // dash.
        if (o.Measurements.Count == 0)
            lines.Add("No measurements saved.");
        else
        {
            foreach (var m in o.Measurements)
                Kv(lines, cols, m.Name, DisplayValue(m.Value));
        }

        lines.Add(rule);
        // The cutting slip lists every option with an [x] or [ ] mark. The customer copy keeps
        // only selected options, so each of its rows is marked [x].
        var optionRows = cutting
            ? o.Options
            : o.Options.Where(x => x.Selected).ToList();
        lines.Add(cutting ? "EXTRA OPTIONS" : "SELECTED OPTIONS");
        if (optionRows.Count == 0)
            lines.Add("None");
        else
        {
            foreach (var opt in optionRows)
            {
                // The mark, the name and any note are wrapped as one line, so a long note
                // continues on hard-cut lines.
                var row = (opt.Selected ? "[x] " : "[ ] ") + opt.Name;
                if (!string.IsNullOrWhiteSpace(opt.Note))
                    row += " — " + opt.Note.Trim();
                Wrap(lines, row, cols);
            }
        }

        lines.Add(rule);
        lines.Add(cutting ? "CUTTING NOTES" : "NOTES");
        if (string.IsNullOrWhiteSpace(o.Notes))
            lines.Add("—");
        else
            Wrap(lines, o.Notes.Trim(), cols);

        // The cutting slip ends with blank fields for fabric and sign-off, while the customer copy
        // ends with signature lines.
        if (cutting)
        {
            lines.Add(rule);
            lines.Add("FABRIC / CUTTING");
            Kv(lines, cols, "Fabric", "______________");
            Kv(lines, cols, "Color", "______________");
            Kv(lines, cols, "Fabric ref", "______________");
            lines.Add("");
            lines.Add("Cutting by: ________");
            lines.Add("Cutting date: ______");
            lines.Add("Checked by: ________");
        }
        else
        {
            lines.Add("");
            lines.Add("Customer sign: _____");
            lines.Add("Shop stamp: ________");
        }

        lines.Add(rule);
        // The closing caption repeats the copy name and the order number.
        lines.Add(copyCaption + "  " + o.OrderNo);
        return lines;
    }

    /// <summary>
    /// Has the same four-line shape as the receipt QR payload, and the total is included on the
    /// cutting slip too.
    /// </summary>
    private static string QrText(Company shop, TailorOrderDetail o, bool cutting)
    {
        var shopName = string.IsNullOrWhiteSpace(shop.ShopName) ? "My shop" : shop.ShopName.Trim();
        var copy = cutting ? "Cutting" : "Customer";
        return string.Join("\n",
            shopName,
            copy + ": " + o.OrderNo,
            o.CreatedAt.ToString("dd-MM-yyyy hh:mm tt"),
            $"TOTAL: {o.Total:N2}");
    }

    /// <summary>
    /// For example, at 32 columns the key "Address" (7 characters), one space and a 30-character
    /// value need 38 columns. The key then goes on its own line and the value wraps below it.
    /// </summary>
    private static void Kv(List<string> lines, int cols, string key, string value)
    {
        // If both fit on one line use columns; else put value on next lines.
        var k = key ?? "";
        var v = value ?? "";
        if (k.Length + 1 + v.Length <= cols)
        {
            lines.Add(PadRight(k, cols, v));
            return;
        }
        lines.Add(k);
        Wrap(lines, v, cols);
    }

    /// <summary>
    /// Removes carriage returns and keeps each newline-separated part, turning empty parts into
    /// blank lines. Long parts are hard-cut every cols characters without regard to words; for
    /// example, 70 characters at 32 columns give lines of 32, 32 and 6.
    /// </summary>
    private static void Wrap(List<string> lines, string text, int cols)
    {
        foreach (var raw in (text ?? "").Replace("\r", "").Split('\n'))
        {
            var line = raw;
            if (line.Length == 0)
            {
                lines.Add("");
                continue;
            }
            while (line.Length > cols)
            {
                lines.Add(line[..cols]);
                line = line[cols..];
            }
            lines.Add(line);
        }
    }

    /// <summary>
    /// Kv calls this only when the key, one space and the value fit, so the gap there is always at
    /// least one space.
    /// </summary>
    private static string PadRight(string left, int cols, string right)
    {
        var gap = cols - left.Length - right.Length;
        if (gap < 1) return left + " " + right;
        return left + new string(' ', gap) + right;
    }

    /// <summary>
    /// Money values get a "Tk " prefix and N2 formatting, for example 1500 as "Tk 1,500.00" under
    /// an English culture.
    /// </summary>
    private static string Money(decimal n) => "Tk " + n.ToString("N2");

    private static string DisplayValue(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();

    /// <summary>
    /// Blank and DisplayValue both trim the value and turn null or whitespace into a dash.
    /// </summary>
    private static string Blank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();

    /// <summary>
    /// Same QR command sequence as EscPosReceipt.AppendQr. The store length is the payload's UTF-8
    /// byte count plus three, split into a low byte and a high byte.
    /// </summary>
    private static void AppendQr(List<byte> bytes, string payload, byte moduleSize)
    {
        var moduleSizeClamped = Math.Clamp(moduleSize, (byte)2, (byte)4);
        var payloadBytes = Encoding.UTF8.GetBytes(payload);
        var storeLen = payloadBytes.Length + 3;
        void Cmd(params byte[] cmd) => bytes.AddRange(cmd);
        Cmd(0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 0x32, 0x00);
        Cmd(0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, moduleSizeClamped);
        Cmd(0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x45, 0x30);
        Cmd(0x1D, 0x28, 0x6B, (byte)(storeLen & 0xFF), (byte)((storeLen >> 8) & 0xFF), 0x31, 0x50, 0x30);
        bytes.AddRange(payloadBytes);
        Cmd(0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30);
        bytes.Add(0x0A);
    }
}
