/*
 * The caller supplies the printers that may be used. The dialog preselects the default one or the
 * first, and every selection change runs ShowCapabilities to enable or disable Print, duplex and
 * colour. After OK the caller reads SelectedPrinterName, SelectedDuplex and PrintInColor, and a
 * disabled box always reads as off.
 */
using System.Drawing.Printing;

namespace SecurePdfViewer;

/// <summary>
/// Lets the user pick one of the allowed printers, two-sided printing where the printer can duplex
/// and colour where it supports it.
/// </summary>
internal sealed class PrintSelectionDialog : Form
{
    private readonly ComboBox _printerList = new() { Name = "printerList", Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = nameof(PrinterInfo.DisplayName) };
    private readonly CheckBox _duplexBox = new() { Name = "duplexBox", Text = "Print on both sides", AutoSize = true };
    private readonly CheckBox _colorBox = new() { Name = "colorBox", Text = "Print in colour", AutoSize = true };
    private readonly Label _messageLabel = new() { Name = "messageLabel", Dock = DockStyle.Fill };
    private readonly Button _okButton = new() { Name = "okButton", Text = "Print", DialogResult = DialogResult.OK };

    public PrintSelectionDialog(IReadOnlyList<PrinterInfo> allowedPrinters, string documentName)
    {
        Text = "Print " + documentName;
        ClientSize = new Size(440, 190);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;

        var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.AddRange(new Control[] { cancelButton, _okButton });
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 5, Padding = new Padding(10) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.Controls.Add(new Label { Text = "Printer", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        layout.Controls.Add(_printerList, 1, 0);
        layout.Controls.Add(_duplexBox, 1, 1);
        layout.Controls.Add(_colorBox, 1, 2);
        layout.Controls.Add(_messageLabel, 0, 3);
        layout.SetColumnSpan(_messageLabel, 2);
        layout.Controls.Add(buttons, 0, 4);
        layout.SetColumnSpan(buttons, 2);
        Controls.Add(layout);
        AcceptButton = _okButton;
        CancelButton = cancelButton;

        // The handler is attached before the items are added, so the selection made below already
        // runs ShowCapabilities.
        _printerList.SelectedIndexChanged += (_, _) => ShowCapabilities();
        _printerList.Items.AddRange(allowedPrinters.ToArray<object>());
        if (allowedPrinters.Count == 0)
        {
            _messageLabel.Text = "No allowed printer is installed. Virtual and document printers cannot be used.";
            // An empty list never raises a selection change, so the method is called directly to
            // disable Print and both boxes.
            ShowCapabilities();
        }
        else
        {
            // The printer marked as default wins; otherwise the first in the list is chosen.
            _printerList.SelectedItem = allowedPrinters.FirstOrDefault(printer => printer.IsDefault) ?? allowedPrinters[0];
        }
    }

    /// <summary>
    /// Empty string when no printer is selected.
    /// </summary>
    public string SelectedPrinterName => SelectedPrinter?.Name ?? "";

    public Duplex SelectedDuplex => _duplexBox.Enabled && _duplexBox.Checked ? Duplex.Vertical : Duplex.Simplex;

    public bool PrintInColor => _colorBox.Enabled && _colorBox.Checked;

    private PrinterInfo? SelectedPrinter => _printerList.SelectedItem as PrinterInfo;

    private void ShowCapabilities()
    {
        var printer = SelectedPrinter;
        _okButton.Enabled = printer is not null;
        _duplexBox.Enabled = printer?.CanDuplex == true;
        // &= keeps the user's duplex choice only while the new printer can duplex. Moving to a
        // printer without duplex clears it, and moving back leaves it off.
        _duplexBox.Checked &= _duplexBox.Enabled;
        _colorBox.Enabled = printer?.SupportsColor == true;
        // Unlike duplex, colour is switched on whenever the printer supports it, so an earlier
        // untick is lost on every selection change.
        _colorBox.Checked = _colorBox.Enabled;
    }
}
