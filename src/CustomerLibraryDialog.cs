/*
 * The fields start from the saved credentials, if any. Pressing Enter or the list button runs
 * ListDocumentsAsync, which activates this device and then fetches the list. Credentials is set
 * only after both calls succeed. Choosing an item enables Open; after OK the caller reads
 * SelectedDocument and Credentials. Nothing here writes the credentials to disk.
 */
namespace SecurePdfViewer;

/// <summary>
/// Signs in to the customer's secure library with the server address, customer code and access
/// token, activates this device and lets the user choose one of the listed documents.
/// </summary>
internal sealed class CustomerLibraryDialog : Form
{
    private readonly CustomerAccessClient _client;
    private readonly DeviceIdentity _device;
    private readonly TextBox _serverBox = new() { Name = "serverBox", Dock = DockStyle.Fill };
    private readonly TextBox _codeBox = new() { Name = "codeBox", Dock = DockStyle.Fill };
    /// <summary>
    /// The token is masked while typed.
    /// </summary>
    private readonly TextBox _tokenBox = new() { Name = "tokenBox", Dock = DockStyle.Fill, UseSystemPasswordChar = true };
    private readonly Button _listButton = new() { Name = "listButton", Text = "Show my documents", AutoSize = true };
    /// <summary>
    /// DisplayMember shows only DocumentName, while each item stays the CustomerDocument object, so
    /// SelectedDocument can cast it back.
    /// </summary>
    private readonly ListBox _documentList = new() { Name = "documentList", Dock = DockStyle.Fill, DisplayMember = nameof(CustomerDocument.DocumentName) };
    private readonly Label _messageLabel = new() { Name = "messageLabel", Dock = DockStyle.Fill, AutoEllipsis = true };
    /// <summary>
    /// Open starts disabled and is enabled only by a selection. Its DialogResult closes the modal
    /// dialog with OK when clicked.
    /// </summary>
    private readonly Button _okButton = new() { Name = "okButton", Text = "Open", DialogResult = DialogResult.OK, Enabled = false };

    public CustomerLibraryDialog(
        CustomerAccessClient client,
        DeviceIdentity device,
        CustomerCredentials? savedCredentials)
    {
        _client = client;
        _device = device;
        _serverBox.Text = savedCredentials?.ServerUrl ?? "";
        _codeBox.Text = savedCredentials?.CustomerCode ?? "";
        _tokenBox.Text = savedCredentials?.AccessToken ?? "";

        Text = "My documents";
        ClientSize = new Size(520, 400);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;

        var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.AddRange(new Control[] { cancelButton, _okButton });
        // The seven rows, in order: three field rows, the list button, the list, the message and
        // the buttons. The row styles added below follow that order.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 7, Padding = new Padding(10) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        AddRow(layout, "Server address", _serverBox);
        AddRow(layout, "Customer code", _codeBox);
        AddRow(layout, "Access token", _tokenBox);
        layout.Controls.Add(_listButton, 1, 3);
        layout.Controls.Add(_documentList, 0, 4);
        layout.SetColumnSpan(_documentList, 2);
        layout.Controls.Add(_messageLabel, 0, 5);
        layout.SetColumnSpan(_messageLabel, 2);
        layout.Controls.Add(buttons, 0, 6);
        layout.SetColumnSpan(buttons, 2);
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The document list takes whatever height the auto-sized rows and the two 40-pixel rows
        // leave.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
        Controls.Add(layout);
        // Enter lists documents rather than opening one, so pressing it on a half-filled form
        // never closes the dialog.
        AcceptButton = _listButton;
        CancelButton = cancelButton;

        // ListDocumentsAsync catches every exception itself, so none escape this async event
        // handler.
        _listButton.Click += async (_, _) => await ListDocumentsAsync();
        _documentList.SelectedIndexChanged += (_, _) => _okButton.Enabled = _documentList.SelectedItem is not null;
        // Setting DialogResult on a modal form closes it. A double-click therefore opens only when
        // a document is selected.
        _documentList.DoubleClick += (_, _) =>
        {
            if (_okButton.Enabled)
            {
                DialogResult = DialogResult.OK;
            }
        };
    }

    /// <summary>
    /// The credentials that listed the documents; null until a listing succeeded.
    /// </summary>
    public CustomerCredentials? Credentials { get; private set; }

    public CustomerDocument? SelectedDocument => _documentList.SelectedItem as CustomerDocument;

    private static void AddRow(TableLayoutPanel layout, string caption, Control field)
    {
        // Each earlier AddRow added two controls, so Count / 2 is the next free row: 0, then 1,
        // then 2. This holds only while AddRow runs before any other control is added to the
        // layout.
        var row = layout.Controls.Count / 2;
        layout.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
        layout.Controls.Add(field, 1, row);
    }

    private async Task ListDocumentsAsync()
    {
        var credentials = new CustomerCredentials
        {
            ServerUrl = _serverBox.Text.Trim(),
            CustomerCode = _codeBox.Text.Trim(),
            AccessToken = _tokenBox.Text.Trim()
        };
        // Clearing before validation ensures a failed or incomplete attempt never leaves an older
        // listing or older credentials to be returned.
        Credentials = null;
        _documentList.Items.Clear();
        _okButton.Enabled = false;
        if (!credentials.IsComplete)
        {
            _messageLabel.Text = "Enter the server address, customer code and access token.";
            return;
        }

        try
        {
            _listButton.Enabled = false;
            UseWaitCursor = true;
            _messageLabel.Text = "Activating this device...";
            // If activation throws, the list is never requested and the message label shows the
            // server's error text.
            await _client.ActivateAsync(credentials, _device);
            var documents = await _client.GetDocumentsAsync(credentials, _device);
            Credentials = credentials;
            // ToArray<object> is needed because Items.AddRange takes an object array.
            _documentList.Items.AddRange(documents.ToArray<object>());
            _messageLabel.Text = documents.Count == 0
                ? "Your library has no documents."
                : "Choose a document to open.";
        }
        catch (Exception ex)
        {
            _messageLabel.Text = ex.Message;
        }
        finally
        {
            // The finally block re-enables listing after a success or an error alike.
            _listButton.Enabled = true;
            UseWaitCursor = false;
        }
    }
}
