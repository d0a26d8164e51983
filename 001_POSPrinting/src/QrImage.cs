/*
 * Renders text as a QR code PNG at error correction M, treating null as empty.
 */
using QRCoder;

namespace POS.Printing;

public static class QrImage
{
    public static byte[] Png(string text, int pixelsPerModule = 8)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text ?? "", QRCodeGenerator.ECCLevel.M);
        return new PngByteQRCode(data).GetGraphic(pixelsPerModule);
    }
}
