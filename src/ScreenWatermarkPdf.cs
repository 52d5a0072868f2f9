/*
 * Opens the PDF bytes with PdfSharpCore in modify mode and appends the watermark text to each
 * page's content. It saves the result to a new array, leaving the input array unchanged.
 */
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;

namespace SecurePdfViewer;

/// <summary>
/// The copy shown on screen: every page carries a translucent diagonal watermark naming the
/// licensee and this device. Printing uses the original.
/// </summary>
internal static class ScreenWatermarkPdf
{
    public static byte[] Create(byte[] pdfBytes, LicenseResponse license, DeviceIdentity device)
    {
        // A set Watermark wins. Otherwise the name and email are trimmed, so a missing one leaves
        // no stray space.
        var licensee = string.IsNullOrWhiteSpace(license.Watermark)
            ? $"{license.CustomerName} {license.CustomerEmail}".Trim()
            : license.Watermark;
        var text = $"{licensee} - {device.Name}";

        using var input = new MemoryStream(pdfBytes, writable: false);
        using var document = PdfReader.Open(input, PdfDocumentOpenMode.Modify);
        // An alpha of 60 out of 255 keeps the grey text translucent over the page.
        var brush = new XSolidBrush(XColor.FromArgb(60, 128, 128, 128));
        foreach (var page in document.Pages)
        {
            using var graphics = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
            // The font is a twentieth of the page's shorter side, at least 12 points; for A4, 595
            // by 842 points, that is 29.75.
            var size = Math.Max(12, Math.Min(page.Width.Point, page.Height.Point) / 20);
            var font = new XFont("Arial", size, XFontStyle.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode));
            graphics.TranslateTransform(page.Width.Point / 2, page.Height.Point / 2);
            // The text follows the page diagonal from lower left to upper right: for A4,
            // atan2(842, 595) is about 54.7 degrees. It is negated because the XGraphics y axis
            // points down.
            graphics.RotateTransform(-Math.Atan2(page.Height.Point, page.Width.Point) * 180 / Math.PI);
            graphics.DrawString(text, font, brush, new XPoint(0, 0), XStringFormats.Center);
        }

        using var output = new MemoryStream();
        document.Save(output);
        return output.ToArray();
    }
}
