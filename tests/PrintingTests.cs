/*
 * Covers which printers are allowed, how printer fingerprints are built, and the print selection
 * dialog. In the refused rows there is a print-to-PDF queue, a document-converter driver on a USB
 * port, and ordinary drivers on FILE:, TS001 and a file-path port; only the IP port row is
 * allowed. The dialog test creates controls, so it runs on the shared UI thread and reads the
 * dialog's properties after changing its combo box and check box.
 */
using System.Drawing.Printing;

namespace SecurePdfViewer.Tests;

public class PrintingTests
{
    [Theory]
    [InlineData("Microsoft Print to PDF", "Microsoft Print To PDF", "PORTPROMPT:", false)]
    [InlineData("Office", "Generic Document Converter", "USB001", false)]
    [InlineData("Office", "HP LaserJet", "FILE:", false)]
    [InlineData("Office", "HP LaserJet", "TS001", false)]
    [InlineData("Office", "HP LaserJet", @"C:\out\doc.pdf", false)]
    [InlineData("Office Laser", "HP Universal Printing PCL 6", "IP_10.0.0.5", true)]
    public void OnlyRealPrintersAreAllowed(string name, string driver, string port, bool allowed)
    {
        // The last argument is the default flag, which is false in every row.
        Assert.Equal(allowed, PrinterPolicy.IsAllowed(new PrinterInfo(name, driver, port, false)));
    }

    [Fact]
    public void FingerprintIgnoresDefaultLocationCommentAndCaseButNotThePort()
    {
        var printer = new PrinterInfo("Office Laser", "HP PCL 6", "IP_10.0.0.5", false);

        // The name changes only in case, so the fingerprint must ignore case in the name and leave
        // out the default flag, location and comment entirely.
        var edited = printer with { Name = "OFFICE LASER", IsDefault = true, Location = "Floor 2", Comment = "New toner" };

        Assert.Equal(printer.Fingerprint, edited.Fingerprint);
        // Changing the port alone must change the fingerprint.
        Assert.NotEqual(printer.Fingerprint, (printer with { PortName = "IP_10.0.0.6" }).Fingerprint);
    }

    [Fact]
    public void DialogOffersWhatEachPrinterCanDoAndHandsBackTheChoice()
    {
        UiThread.Invoke(DialogOffersWhatEachPrinterCanDo);
    }

    private static bool DialogOffersWhatEachPrinterCanDo()
    {
        var simplexMono = new PrinterInfo("Mono Simplex", "PCL", "IP_10.0.0.5", true, CanDuplex: false, SupportsColor: false);
        var duplexColour = new PrinterInfo("Colour Duplex", "PCL", "IP_10.0.0.6", false, CanDuplex: true, SupportsColor: true);
        using var dialog = new PrintSelectionDialog(new[] { simplexMono, duplexColour }, "Handbook");
        var printers = Find<ComboBox>(dialog, "printerList");
        var duplex = Find<CheckBox>(dialog, "duplexBox");
        var colour = Find<CheckBox>(dialog, "colorBox");

        // The default printer (fourth argument true) is selected first; it supports neither duplex
        // nor colour, so both boxes are disabled and the result is simplex in mono.
        Assert.Same(simplexMono, printers.SelectedItem);
        Assert.False(duplex.Enabled || colour.Enabled);
        Assert.Equal(("Mono Simplex", Duplex.Simplex, false), (dialog.SelectedPrinterName, dialog.SelectedDuplex, dialog.PrintInColor));

        printers.SelectedItem = duplexColour;
        // With the duplex colour printer chosen, checking duplex yields Duplex.Vertical, and
        // colour comes out true even though its box was never touched.
        duplex.Checked = true;
        Assert.True(duplex.Enabled && colour.Enabled);
        Assert.Equal(("Colour Duplex", Duplex.Vertical, true), (dialog.SelectedPrinterName, dialog.SelectedDuplex, dialog.PrintInColor));

        // With an empty printer list the OK button is disabled and the message label explains why.
        using var none = new PrintSelectionDialog(Array.Empty<PrinterInfo>(), "Handbook");
        Assert.False(Find<Button>(none, "okButton").Enabled);
        Assert.StartsWith("No allowed printer", Find<Label>(none, "messageLabel").Text);
        return true;
    }

    /// <summary>
    /// Find with searchAll true searches nested containers, and Single fails the test if the name
    /// is missing or repeated.
    /// </summary>
    private static T Find<T>(Control parent, string name)
        where T : Control
    {
        return (T)parent.Controls.Find(name, true).Single();
    }
}
