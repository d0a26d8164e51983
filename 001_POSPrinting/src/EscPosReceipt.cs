/*
 * Turns a ReceiptPrintJob into one ESC/POS byte stream for a thermal printer. The stream holds a
 * centered shop and document header, a left-aligned item table with totals, then a centered QR
 * code, a thank-you line, a feed and a cut. Build appends everything to one list through the local
 * Text and Cmd helpers, so output order is call order and each alignment command stays in effect
 * until the next one. The column width comes from the paper size and drives both the item table
 * and the label-value total lines. QrText gives the same summary to the printed QR code and to
 * QrPngBase64, which renders it as a base64 PNG instead.
 */
using System.Text;
using POS.Core.Models;
using QRCoder;

namespace POS.Printing;

/// <summary>ESC/POS bytes for thermal receipt printers.</summary>
public static class EscPosReceipt
{
    /// <summary>
    /// Returns the complete byte stream. An empty Lines list still prints the table header, then
    /// two rules back to back, then the totals.
    /// </summary>
    public static byte[] Build(ReceiptPrintJob job)
    {
        var bytes = new List<byte>();
        // 32 columns for paper up to 58 mm, otherwise 48. The same value picks the item table
        // widths: at 48 it is 22+5+9+9 plus three separators, at 32 it is 11+4+7+7.
        var cols = job.PaperMm <= 58 ? 32 : 48;
        // A missing or whitespace-only ThankYou falls back to the fixed phrase printed after the
        // QR code.
        var thank = string.IsNullOrWhiteSpace(job.ThankYou) ? "Thank you" : job.ThankYou;

        // Text is encoded as UTF-8, so each character outside ASCII becomes more than one byte in
        // the stream.
        void Text(string value) => bytes.AddRange(Encoding.UTF8.GetBytes(value));
        // Cmd adds raw control bytes unchanged; both helpers write to the same list, which keeps
        // text and commands interleaved in call order.
        void Cmd(params byte[] cmd) => bytes.AddRange(cmd);

        // Resetting first keeps settings left over from an earlier job out of this receipt.
        Cmd(0x1B, 0x40); // init
        Cmd(0x1B, 0x61, 0x01); // center
        Text(job.ShopName + "\n");
        if (!string.IsNullOrWhiteSpace(job.Address)) Text(job.Address + "\n");
        if (!string.IsNullOrWhiteSpace(job.Mobile)) Text("Mobile: " + job.Mobile + "\n");
        if (!string.IsNullOrWhiteSpace(job.Email)) Text(job.Email + "\n");
        // Uses the same fallback as QrText, so the printed header and the QR payload name the
        // document the same way.
        var docTitle = string.IsNullOrWhiteSpace(job.DocTitle) ? "Invoice" : job.DocTitle;
        Text(docTitle + ": " + job.InvoiceNo + "\n");
        // The hh:mm tt pattern gives a 12-hour clock with the current culture's AM/PM designator.
        Text(job.SaleDate.ToString("dd-MM-yyyy hh:mm tt") + "\n");
        if (!string.IsNullOrWhiteSpace(job.CustomerName))
        {
            var partyLabel = string.IsNullOrWhiteSpace(job.PartyLabel) ? "Customer" : job.PartyLabel;
            Text(partyLabel + ": " + job.CustomerName + "\n");
        }
        // The pattern binds dd only when DeliveryDate has a value. Bold is turned off right after
        // the line so it does not carry into the table.
        if (job.DeliveryDate is { } dd)
        {
            Cmd(0x1B, 0x45, 0x01); // bold
            Text("Delivery date: " + dd.ToString("dd-MM-yyyy") + "\n");
            Cmd(0x1B, 0x45, 0x00); // bold off
        }
        // The table and totals must be left-aligned because the space padding built below assumes
        // it.
        Cmd(0x1B, 0x61, 0x00);// left
        Text(ItemTableRule(cols) + "\n");
        Text(ItemTableRow(cols, "Name", "Qnty", "Price", "Total") + "\n");
        Text(ItemTableRule(cols) + "\n");

        // A rule goes between items but not after the last one, because the closing rule printed
        // after the loop follows directly.
        for (var i = 0; i < job.Lines.Count; i++)
        {
            AppendItemTableLine(Text, cols, job.Lines[i]);
            if (i < job.Lines.Count - 1)
                Text(ItemTableRule(cols) + "\n");
        }

        Text(ItemTableRule(cols) + "\n");
        // PadRight pushes the amount to the right edge. For example, at 32 columns "Sub Total" (9
        // characters) and "1,234.50" (8 characters) leave a gap of 15 spaces.
        Text(PadRight("Sub Total", cols, job.SubTotal.ToString("N2")) + "\n");
        // Discount, VAT, Paid and Due or Change print only when ShowSaleTotals is set; Sub Total
        // and TOTAL always print.
        if (job.ShowSaleTotals)
        {
            Text(PadRight("Discount", cols, job.Discount.ToString("N2")) + "\n");
            Text(PadRight("VAT", cols, job.Vat.ToString("N2")) + "\n");
        }
        Text(PadRight("TOTAL", cols, job.GrandTotal.ToString("N2")) + "\n");
        if (job.ShowSaleTotals)
        {
            Text(PadRight("Paid", cols, job.Paid.ToString("N2")) + "\n");
            // Exactly one of Due or Change follows Paid. Due is shown when it is positive, and
            // otherwise Change is shown, even when Change is zero.
            if (job.Due > 0)
                Text(PadRight("Due", cols, job.Due.ToString("N2")) + "\n");
            else
                Text(PadRight("Change", cols, job.Change.ToString("N2")) + "\n");
        }

        Cmd(0x1B, 0x61, 0x01); // center
        // The QR module size is 2 on paper up to 58 mm and 3 otherwise, and AppendQr then clamps
        // it to the range 2–4.
        AppendQr(bytes, QrText(job), job.PaperMm <= 58 ? (byte)2 : (byte)3);
        Text("\n" + thank + "\n");
        Cmd(0x1B, 0x64, 0x05); // feed + cut partial
        Cmd(0x1D, 0x56, 0x41, 0x18);

        return bytes.ToArray();
    }

    /// <summary>
    /// Builds four newline-separated lines: shop name, document title with invoice number, sale
    /// time and grand total. N2 follows the current culture, so the digit separators can vary.
    /// </summary>
    public static string QrText(ReceiptPrintJob job)
    {
        var docTitle = string.IsNullOrWhiteSpace(job.DocTitle) ? "Invoice" : job.DocTitle;
        return string.Join("\n",
            job.ShopName,
            docTitle + ": " + job.InvoiceNo,
            job.SaleDate.ToString("dd-MM-yyyy hh:mm tt"),
            $"TOTAL: {job.GrandTotal:N2}");
    }

    /// <summary>
    /// Any failure in QR generation or PNG encoding returns null instead of throwing, so callers
    /// must handle null. The image uses error correction M at 3 pixels per module.
    /// </summary>
    public static string? QrPngBase64(ReceiptPrintJob job)
    {
        try
        {
            using var gen = new QRCodeGenerator();
            using var data = gen.CreateQrCode(QrText(job), QRCodeGenerator.ECCLevel.M);
            return Convert.ToBase64String(new PngByteQRCode(data).GetGraphic(3));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// When the label and value leave no room between them, one space separates them and the line
    /// runs longer than cols.
    /// </summary>
    private static string PadRight(string left, int cols, string right)
    {
        var gap = cols - left.Length - right.Length;
        if (gap < 1)
            return left + " " + right;
        return left + new string(' ', gap) + right;
    }

    /// <summary>
    /// Any cols above 32 takes the wide set of widths, so the two widths Build produces map to the
    /// two tuples.
    /// </summary>
    private static (int Name, int Qty, int Price, int Total) ItemTableCols(int cols) =>
        cols > 32 ? (22, 5, 9, 9) : (11, 4, 7, 7);

    private static string ItemTableRule(int cols) => new('-', cols);

    /// <summary>
    /// Shortens an over-long value to width-2 characters plus "..". For example, "12,345.00" in the
    /// 7-wide price column at 32 columns becomes "12,34..".
    /// </summary>
    private static string Fit(string value, int width) =>
        value.Length <= width ? value : value[..Math.Max(0, width - 2)] + "..";

    /// <summary>
    /// Each cell is fitted and then padded to its width, with the name left-aligned and the numbers
    /// right-aligned, joined by single spaces.
    /// </summary>
    private static string ItemTableRow(int cols, string name, string qty, string price, string total)
    {
        var (nameW, qtyW, priceW, totalW) = ItemTableCols(cols);
        name = Fit(name, nameW);
        qty = Fit(qty, qtyW);
        price = Fit(price, priceW);
        total = Fit(total, totalW);
        return PadField(name, nameW, left: true) + " "
            + PadField(qty, qtyW, left: false) + " "
            + PadField(price, priceW, left: false) + " "
            + PadField(total, totalW, left: false);
    }

    /// <summary>
    /// Text that is too long is cut without an ellipsis. Shorter text gets spaces on the right when
    /// left is true, and on the left otherwise.
    /// </summary>
    private static string PadField(string text, int width, bool left)
    {
        if (text.Length >= width)
            return text[..width];
        var pad = width - text.Length;
        return left ? text + new string(' ', pad) : new string(' ', pad) + text;
    }

    /// <summary>
    /// Prints one item, continuing a long name on extra rows. For example, at 48 columns (name
    /// width 22) a 30-character name gives a first row with 22 characters plus qty, rate and
    /// amount, then a row holding the remaining 8 characters padded to 48.
    /// </summary>
    private static void AppendItemTableLine(Action<string> text, int cols, ReceiptPrintLine line)
    {
        var (nameW, _, _, _) = ItemTableCols(cols);
        var name = line.DisplayItemName();
        // The 0.## format drops trailing zeros, so 2 prints as "2" and 1.5 prints as "1.5".
        var qty = line.Qty.ToString("0.##");
        var rate = line.Rate.ToString("N2");
        var amount = line.Amount.ToString("N2");
        var firstRow = true;

        while (name.Length > 0)
        {
            // Each chunk is already no wider than nameW, so Fit in ItemTableRow never shortens the
            // name itself.
            var chunk = name.Length <= nameW ? name : name[..nameW];
            name = name.Length <= nameW ? "" : name[nameW..];
            if (firstRow)
            {
                text(ItemTableRow(cols, chunk, qty, rate, amount) + "\n");
                firstRow = false;
            }
            else
                text(PadField(chunk, cols, left: true) + "\n");
        }

        // An empty display name never enters the loop, so this branch still prints the row with a
        // blank name and the numbers.
        if (firstRow)
            text(ItemTableRow(cols, name, qty, rate, amount) + "\n");
    }

    /// <summary>
    /// Emits the printer's QR command sequence: the symbol settings first, then the stored payload,
    /// then the final command and a line feed.
    /// </summary>
    private static void AppendQr(List<byte> bytes, string payload, byte moduleSize)
    {
        // Model 2, module size, error correction L
        var moduleSizeClamped = Math.Clamp(moduleSize, (byte)2, (byte)4);
        var payloadBytes = Encoding.UTF8.GetBytes(payload);
        // The store command's length field counts the payload plus the three bytes after the
        // length. For example, a 100-byte payload gives 103, sent low byte first as 0x67 and then
        // 0x00.
        var storeLen = payloadBytes.Length + 3;

        void Cmd(params byte[] cmd) => bytes.AddRange(cmd);

        Cmd(0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 0x32, 0x00);
        Cmd(0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, moduleSizeClamped);
        Cmd(0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x45, 0x30);
        Cmd(0x1D, 0x28, 0x6B, (byte)(storeLen & 0xFF), (byte)((storeLen >> 8) & 0xFF), 0x31, 0x50, 0x30);
        bytes.AddRange(payloadBytes);
        Cmd(0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30);
        // The trailing line feed ends the QR line before the thank-you text.
        bytes.Add(0x0A);
    }
}
