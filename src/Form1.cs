/*
 * Builds the viewer's main window in code and opens protected documents from three sources: a
 * local package file, a link (typed or passed on the command line), or the customer library
 * dialog. Legacy packages get a license from LicenseClient and are decrypted with its key. Library
 * documents are fetched and decrypted through CustomerAccessClient. Both paths check for a PDF
 * signature and end in DisplayDocument, which keeps the plain PDF for printing and shows a
 * watermarked copy from ScreenWatermarkPdf. The fields _license, _document, _package,
 * _customerCredentials and _customerGrantId together describe the open document: DisposeDocument
 * clears them, and UpdateDocumentHeader derives the header text and command states from them.
 * Printing passes a printer policy check and a server approval before the local print count
 * changes.
 */
using System.Drawing.Printing;
using System.Net.Http.Json;
using PdfiumViewer;

namespace SecurePdfViewer;

public partial class Form1 : Form
{
    /// <summary>
    /// Single-column, five-row layout holding the menu, toolbar, document bar, viewer host and
    /// status strip; BuildUi fills it in that row order.
    /// </summary>
    private readonly TableLayoutPanel _shell = new();

    private readonly MenuStrip _menuStrip = new();
    private readonly ToolStrip _toolStrip = new();
    /// <summary>
    /// Holds both the PdfViewer and the empty-state overlay in one Fill-docked area;
    /// UpdateDocumentHeader toggles the overlay's Visible to reveal or hide the viewer.
    /// </summary>
    private readonly Panel _viewerHost = new();
    private readonly TableLayoutPanel _documentBar = new();
    private readonly TableLayoutPanel _emptyStatePanel = new();
    private readonly TableLayoutPanel _emptyStateContent = new();
    /// <summary>
    /// Toolbar buttons, menu items and empty-state buttons are switched in groups by the three
    /// Set...Enabled methods. A new command must be added to the matching group, or it stays
    /// enabled while an open or print is running.
    /// </summary>
    private readonly ToolStripButton _openButton = new();
    private readonly ToolStripButton _openUrlButton = new();
    private readonly ToolStripButton _libraryButton = new();
    private readonly ToolStripButton _printButton = new();
    private readonly ToolStripButton _fitPageButton = new();
    private readonly ToolStripButton _fitWidthButton = new();
    private readonly ToolStripButton _zoomOutButton = new();
    private readonly ToolStripButton _zoomInButton = new();
    private readonly ToolStripMenuItem _openFileMenuItem = new();
    private readonly ToolStripMenuItem _openUrlMenuItem = new();
    private readonly ToolStripMenuItem _openLibraryMenuItem = new();
    private readonly ToolStripMenuItem _printMenuItem = new();
    private readonly ToolStripMenuItem _fitPageMenuItem = new();
    private readonly ToolStripMenuItem _fitWidthMenuItem = new();
    private readonly ToolStripMenuItem _zoomOutMenuItem = new();
    private readonly ToolStripMenuItem _zoomInMenuItem = new();
    private readonly Button _emptyOpenButton = new();
    private readonly Button _emptyOpenUrlButton = new();
    private readonly Button _emptyLibraryButton = new();
    private readonly Label _documentLabel = new();
    /// <summary>
    /// Right-hand cell of the document bar, showing the remaining print count or that printing is
    /// disabled.
    /// </summary>
    private readonly Label _printQuotaLabel = new();
    private readonly StatusStrip _statusStrip = new();
    private readonly ToolStripStatusLabel _statusLabel = new("Ready");
    /// <summary>
    /// Only the watermarked _screenDocument is ever assigned to this viewer.
    /// </summary>
    private readonly PdfViewer _viewer = new();
    private readonly LicenseClient _licenseClient = new();
    private readonly CustomerAccessClient _customerAccessClient = new();
    private readonly CustomerAccessStore _customerAccessStore = new();
    private readonly ViewerUpdater _updater = new();
    /// <summary>
    /// Shared by delivery-link info lookups and legacy package downloads, with a 45-second timeout
    /// per request.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(45) };
    /// <summary>
    /// Captured once at construction; the same identity goes with every license, activation, open
    /// and print approval request, and with the screen watermark.
    /// </summary>
    private readonly DeviceIdentity _device = DeviceIdentity.Current();
    /// <summary>
    /// Set only for documents opened from a legacy package; PrintAsync falls back to it for
    /// approval when no library credentials and grant are set.
    /// </summary>
    private SecurePackage? _package;
    /// <summary>
    /// License of the open document. AllowPrint and PrintsRemaining drive the print command, and
    /// PrintAsync writes the approved remaining count back into it.
    /// </summary>
    private LicenseResponse? _license;
    /// <summary>
    /// Plain decrypted PDF used for printing; its presence is also the test for whether view
    /// commands do anything.
    /// </summary>
    private PdfDocument? _document;
    /// <summary>
    /// Watermarked copy built from the same bytes, shown on screen.
    /// </summary>
    private PdfDocument? _screenDocument;
    /// <summary>
    /// Backing streams kept alive as long as their PdfDocument and disposed after it in
    /// DisposeDocument.
    /// </summary>
    private MemoryStream? _documentStream;
    private MemoryStream? _screenDocumentStream;
    /// <summary>
    /// Set together with _customerGrantId only for library documents; when both are present, print
    /// approval goes through the customer access client.
    /// </summary>
    private CustomerCredentials? _customerCredentials;
    /// <summary>
    /// Empty rather than null means no library grant; PrintAsync treats a blank value as absent.
    /// </summary>
    private string _customerGrantId = "";

    public Form1()
    {
        InitializeComponent();
        // Builds every control in code on top of the designer's minimal setup, overriding its
        // scale mode, size and title.
        BuildUi();
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The status line reports whether the protection call succeeded; a false result does not
        // stop documents from being opened.
        var protectionAvailable = NativeProtection.EnableScreenCaptureProtection(this);
        SetStatus(protectionAvailable
            ? "Ready"
            : "Screen capture protection unavailable.");

        // The update check runs first. A true result means the form is already closing, because an
        // installer was started or a mandatory update was declined, so no document is opened.
        if (await CheckForUpdateAsync())
        {
            return;
        }

        // Skips the executable path and any argument starting with "--"; for example, args
        // ["viewer.exe", "--silent", "doc.securepdf"] yield "doc.securepdf".
        var arg = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault(value =>
            !value.StartsWith("--", StringComparison.Ordinal));
        // An existing local path opens as a package file. Any other non-blank argument goes
        // through the link parser, including the custom-scheme form it accepts.
        if (!string.IsNullOrWhiteSpace(arg) && File.Exists(arg))
        {
            await OpenSecureFileAsync(arg);
        }
        else if (!string.IsNullOrWhiteSpace(arg))
        {
            await OpenSecureUrlAsync(arg);
        }
    }

    /// <summary>
    /// Returns true only when Close has been called and the caller must stop. Returns false when no
    /// update exists, an optional update is declined, or installing fails.
    /// </summary>
    private async Task<bool> CheckForUpdateAsync()
    {
        var update = await _updater.CheckAsync(CancellationToken.None);
        if (update is null)
        {
            return false;
        }

        var detail = string.IsNullOrWhiteSpace(update.Message)
            ? "This release contains updates to the secure document viewer."
            : update.Message;
        // Mandatory and optional updates differ only in this wording and in the buttons chosen
        // below.
        var prompt = update.Mandatory
            ? $"IxlaTro Secure PDF Viewer {update.Version} is required.\r\n\r\n{detail}\r\n\r\nInstall the update now?"
            : $"IxlaTro Secure PDF Viewer {update.Version} is available.\r\n\r\n{detail}\r\n\r\nInstall the update now?";
        // Mandatory updates use OK/Cancel and optional ones Yes/No; the accepted test below covers
        // both pairs.
        var buttons = update.Mandatory
            ? MessageBoxButtons.OKCancel
            : MessageBoxButtons.YesNo;

        var answer = MessageBox.Show(
            this,
            prompt,
            "Viewer update available",
            buttons,
            MessageBoxIcon.Information);
        var accepted = answer == DialogResult.OK || answer == DialogResult.Yes;
        if (!accepted)
        {
            // Declining a mandatory update closes the viewer, so this version cannot be used past
            // the prompt.
            if (update.Mandatory)
            {
                Close();
                return true;
            }

            return false;
        }

        try
        {
            UseWaitCursor = true;
            // Open commands are disabled during the download, so no document can be opened while
            // the form may be about to close.
            SetOpenActionsEnabled(false);
            SetStatus($"Downloading viewer update {update.Version}...");
            var installerPath = await _updater.DownloadAsync(update, CancellationToken.None);
            SetStatus("Starting Windows Installer...");
            ViewerUpdater.StartInstaller(installerPath);
            Close();
            return true;
        }
        catch (Exception ex)
        {
            // Any failure in downloading or starting the installer is reported and the viewer
            // stays usable, even when the update was mandatory.
            MessageBox.Show(
                this,
                "The viewer update could not be installed.\r\n\r\n" +
                $"{ex.Message}\r\n\r\nYou can continue using this version.",
                "Update failed",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            SetStatus("Ready");
            SetOpenActionsEnabled(true);
            return false;
        }
        finally
        {
            // Runs on every path; on success the form is already closing.
            UseWaitCursor = false;
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Protection is removed and all document buffers and state released before base close
        // handling.
        NativeProtection.DisableScreenCaptureProtection(this);
        DisposeDocument();
        base.OnFormClosed(e);
    }

    private void BuildUi()
    {
        AutoScaleDimensions = new SizeF(96F, 96F);
        // Switches from the designer's font scaling to DPI scaling against a 96-DPI baseline.
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "IxlaTro Secure PDF Viewer";
        // Uses the executable's own icon, keeping the current one if none can be extracted.
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? Icon;
        Width = 1180;
        Height = 860;
        MinimumSize = new Size(980, 680);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = SystemColors.AppWorkspace;
        Font = new Font("Segoe UI", 9F, GraphicsUnit.Point);
        // Handlers are async lambdas, so the click returns before the open or print finishes. The
        // open methods disable the open commands while they run, which keeps a second open from
        // starting on top of the first.
        _openButton.Click += async (_, _) => await ChooseAndOpenAsync();
        _openUrlButton.Click += async (_, _) => await PromptAndOpenUrlAsync();
        _libraryButton.Click += async (_, _) => await OpenCustomerLibraryAsync();
        _printButton.Click += async (_, _) => await PrintAsync();
        _fitPageButton.Click += (_, _) => FitPage();
        _fitWidthButton.Click += (_, _) => FitWidth();
        _zoomOutButton.Click += (_, _) => ZoomOut();
        _zoomInButton.Click += (_, _) => ZoomIn();

        BuildCommandBars();
        BuildEmptyState();

        _viewer.Dock = DockStyle.Fill;
        // The built-in toolbar and bookmarks are hidden, so zooming and printing go only through
        // this form's commands and PrintAsync.
        _viewer.ShowToolbar = false;
        _viewer.ShowBookmarks = false;
        _viewer.ZoomMode = PdfViewerZoomMode.FitWidth;
        // PrintAsync builds its own print document with the same mode rather than relying on this
        // default.
        _viewer.DefaultPrintMode = PdfPrintMode.ShrinkToMargin;
        _viewer.BackColor = Color.FromArgb(226, 226, 226);

        _statusStrip.AutoSize = true;
        _statusStrip.Dock = DockStyle.Bottom;
        _statusStrip.BackColor = SystemColors.Control;
        _statusStrip.Font = new Font(Font.FontFamily, 8.5F, FontStyle.Regular);
        _statusStrip.SizingGrip = false;
        _statusLabel.Spring = true;
        _statusLabel.TextAlign = ContentAlignment.MiddleLeft;
        _statusLabel.ForeColor = SystemColors.GrayText;
        _statusStrip.Items.Add(_statusLabel);

        _viewerHost.Dock = DockStyle.Fill;
        _viewerHost.BackColor = Color.FromArgb(226, 226, 226);
        _viewerHost.Controls.Add(_viewer);
        // Order matters: the empty-state panel is added after the viewer and brought to front, so
        // it covers the viewer until UpdateDocumentHeader hides it.
        _viewerHost.Controls.Add(_emptyStatePanel);
        _emptyStatePanel.BringToFront();

        _shell.Dock = DockStyle.Fill;
        _shell.ColumnCount = 1;
        _shell.RowCount = 5;
        _shell.Margin = new Padding(0);
        _shell.Padding = new Padding(0);
        _shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        _shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Row 3, the viewer host, takes all remaining height; the other rows size to their
        // content.
        _shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _shell.Controls.Add(_menuStrip, 0, 0);
        _shell.Controls.Add(_toolStrip, 0, 1);
        _shell.Controls.Add(_documentBar, 0, 2);
        _shell.Controls.Add(_viewerHost, 0, 3);
        _shell.Controls.Add(_statusStrip, 0, 4);
        Controls.Add(_shell);
        MainMenuStrip = _menuStrip;
        // Called once with no document, so the header shows the empty state and the print and view
        // commands start disabled.
        UpdateDocumentHeader();
    }

    private void BuildCommandBars()
    {
        _menuStrip.Dock = DockStyle.Fill;
        _menuStrip.AutoSize = true;
        _menuStrip.BackColor = SystemColors.Window;
        _menuStrip.Renderer = new ToolStripSystemRenderer();

        var fileMenu = new ToolStripMenuItem("&File");
        // Shortcuts are Ctrl+L for the library, Ctrl+O for a file, Ctrl+Shift+O for a link and
        // Ctrl+P for print, all routed to the same methods as the toolbar buttons.
        ConfigureMenuItem(_openLibraryMenuItem, "Open secure library...", Keys.Control | Keys.L, async () => await OpenCustomerLibraryAsync());
        ConfigureMenuItem(_openFileMenuItem, "Open protected file...", Keys.Control | Keys.O, async () => await ChooseAndOpenAsync());
        ConfigureMenuItem(_openUrlMenuItem, "Open from link...", Keys.Control | Keys.Shift | Keys.O, async () => await PromptAndOpenUrlAsync());
        ConfigureMenuItem(_printMenuItem, "Print...", Keys.Control | Keys.P, async () => await PrintAsync());
        var exitMenuItem = new ToolStripMenuItem("Exit");
        exitMenuItem.Click += (_, _) => Close();
        fileMenu.DropDownItems.AddRange(new ToolStripItem[]
        {
            _openLibraryMenuItem,
            new ToolStripSeparator(),
            _openFileMenuItem,
            _openUrlMenuItem,
            new ToolStripSeparator(),
            _printMenuItem,
            new ToolStripSeparator(),
            exitMenuItem
        });

        var viewMenu = new ToolStripMenuItem("&View");
        // View commands have no shortcuts and pass the synchronous handlers directly.
        ConfigureMenuItem(_fitPageMenuItem, "Fit page", Keys.None, FitPage);
        ConfigureMenuItem(_fitWidthMenuItem, "Fit width", Keys.None, FitWidth);
        ConfigureMenuItem(_zoomOutMenuItem, "Zoom out", Keys.None, ZoomOut);
        ConfigureMenuItem(_zoomInMenuItem, "Zoom in", Keys.None, ZoomIn);
        viewMenu.DropDownItems.AddRange(new ToolStripItem[]
        {
            _fitPageMenuItem,
            _fitWidthMenuItem,
            new ToolStripSeparator(),
            _zoomOutMenuItem,
            _zoomInMenuItem
        });

        var helpMenu = new ToolStripMenuItem("&Help");
        var aboutMenuItem = new ToolStripMenuItem("About IxlaTro Secure PDF Viewer");
        aboutMenuItem.Click += (_, _) => MessageBox.Show(this,
            "IxlaTro Secure PDF Viewer\r\nVersion " + Application.ProductVersion,
            "About",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
        helpMenu.DropDownItems.Add(aboutMenuItem);

        _menuStrip.Items.AddRange(new ToolStripItem[] { fileMenu, viewMenu, helpMenu });

        _toolStrip.Dock = DockStyle.Fill;
        _toolStrip.AutoSize = true;
        _toolStrip.GripStyle = ToolStripGripStyle.Hidden;
        // With overflow off, buttons that do not fit are clipped rather than moved into an
        // overflow drop-down.
        _toolStrip.CanOverflow = false;
        _toolStrip.BackColor = Color.FromArgb(245, 245, 245);
        _toolStrip.Renderer = new ToolStripSystemRenderer();
        _toolStrip.Padding = new Padding(8, 6, 8, 6);

        ConfigureToolbarButton(_openButton, "Open file", "Open a protected document");
        ConfigureToolbarButton(_openUrlButton, "Open link", "Open from a secure delivery link");
        ConfigureToolbarButton(_libraryButton, "My documents", "Open your secure document library");
        ConfigureToolbarButton(_printButton, "Print", "Print this protected document");
        ConfigureToolbarButton(_fitPageButton, "Fit page", "Fit the full page in the window");
        ConfigureToolbarButton(_fitWidthButton, "Fit width", "Fit the page width to the window");
        ConfigureToolbarButton(_zoomOutButton, "-", "Zoom out");
        ConfigureToolbarButton(_zoomInButton, "+", "Zoom in");
        _toolStrip.Items.AddRange(new ToolStripItem[]
        {
            _libraryButton,
            new ToolStripSeparator(),
            _openButton,
            _openUrlButton,
            new ToolStripSeparator(),
            _printButton,
            new ToolStripSeparator(),
            _fitPageButton,
            _fitWidthButton,
            _zoomOutButton,
            _zoomInButton
        });

        _documentBar.Dock = DockStyle.Fill;
        _documentBar.ColumnCount = 2;
        _documentBar.RowCount = 1;
        _documentBar.AutoSize = true;
        _documentBar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _documentBar.Margin = new Padding(0);
        _documentBar.Padding = new Padding(0);
        _documentBar.BackColor = SystemColors.Window;
        _documentBar.CellBorderStyle = TableLayoutPanelCellBorderStyle.Single;
        _documentBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // Column 0 takes the spare width for the document name, which shows an ellipsis when too
        // long; column 1 sizes to the quota text.
        _documentBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _documentBar.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _documentLabel.Dock = DockStyle.Fill;
        _documentLabel.AutoSize = true;
        _documentLabel.AutoEllipsis = true;
        _documentLabel.TextAlign = ContentAlignment.MiddleLeft;
        _documentLabel.ForeColor = SystemColors.ControlText;
        _documentLabel.BackColor = SystemColors.Window;
        _documentLabel.Font = new Font(Font.FontFamily, 9F, FontStyle.Bold);
        _documentLabel.Padding = new Padding(12, 5, 8, 5);
        _documentLabel.Margin = new Padding(0);

        _printQuotaLabel.Dock = DockStyle.Fill;
        _printQuotaLabel.AutoSize = true;
        // The quota text never truncates; only the document name gives up space.
        _printQuotaLabel.AutoEllipsis = false;
        _printQuotaLabel.TextAlign = ContentAlignment.MiddleRight;
        _printQuotaLabel.ForeColor = SystemColors.GrayText;
        _printQuotaLabel.BackColor = SystemColors.Window;
        _printQuotaLabel.Font = new Font(Font.FontFamily, 9F, FontStyle.Regular);
        _printQuotaLabel.Padding = new Padding(12, 5, 12, 5);
        _printQuotaLabel.Margin = new Padding(0);
        _documentBar.Controls.Add(_documentLabel, 0, 0);
        _documentBar.Controls.Add(_printQuotaLabel, 1, 0);
    }

    private void BuildEmptyState()
    {
        _emptyStatePanel.Dock = DockStyle.Fill;
        _emptyStatePanel.BackColor = Color.FromArgb(232, 232, 232);
        _emptyStatePanel.ColumnCount = 3;
        _emptyStatePanel.RowCount = 3;
        // Two 50% columns and rows around a fixed 680 by 154 cell keep the content centred in the
        // viewer area at any size.
        _emptyStatePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        _emptyStatePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 680F));
        _emptyStatePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        _emptyStatePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        _emptyStatePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 154F));
        _emptyStatePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));

        _emptyStateContent.Dock = DockStyle.Fill;
        _emptyStateContent.BackColor = Color.FromArgb(232, 232, 232);
        _emptyStateContent.ColumnCount = 1;
        _emptyStateContent.RowCount = 3;
        _emptyStateContent.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // Row heights 48 + 50 + 50 = 148 fit inside the 154-pixel centre cell.
        _emptyStateContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
        _emptyStateContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
        _emptyStateContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));

        var title = new Label
        {
            Dock = DockStyle.Fill,
            Text = "No document open",
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 15F, FontStyle.Regular, GraphicsUnit.Point),
            ForeColor = SystemColors.ControlText,
            Margin = new Padding(0)
        };
        var message = new Label
        {
            Dock = DockStyle.Fill,
            Text = "Open your secure library or a legacy file to begin.",
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point),
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(0)
        };
        var buttons = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Anchor = AnchorStyles.None,
            ColumnCount = 5,
            RowCount = 1,
            Margin = new Padding(0),
            BackColor = Color.FromArgb(232, 232, 232)
        };
        // The absolute 12-pixel columns 1 and 3 are gaps, which is why the buttons go into columns
        // 0, 2 and 4.
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 12F));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 12F));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        buttons.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        ConfigureNativeButton(_emptyLibraryButton, "My documents", 152);
        ConfigureNativeButton(_emptyOpenButton, "Open file", 116);
        ConfigureNativeButton(_emptyOpenUrlButton, "Open link", 116);
        _emptyLibraryButton.Click += async (_, _) => await OpenCustomerLibraryAsync();
        _emptyOpenButton.Click += async (_, _) => await ChooseAndOpenAsync();
        _emptyOpenUrlButton.Click += async (_, _) => await PromptAndOpenUrlAsync();
        buttons.Controls.Add(_emptyLibraryButton, 0, 0);
        buttons.Controls.Add(_emptyOpenButton, 2, 0);
        buttons.Controls.Add(_emptyOpenUrlButton, 4, 0);
        _emptyStateContent.Controls.Add(title, 0, 0);
        _emptyStateContent.Controls.Add(message, 0, 1);
        _emptyStateContent.Controls.Add(buttons, 0, 2);
        _emptyStatePanel.Controls.Add(_emptyStateContent, 1, 1);
    }

    /// <summary>
    /// Shared styling that renders every toolbar command as a padded text-only button with a
    /// tooltip.
    /// </summary>
    private static void ConfigureToolbarButton(
        ToolStripButton button,
        string text,
        string toolTip)
    {
        button.Text = text;
        button.DisplayStyle = ToolStripItemDisplayStyle.Text;
        button.AutoSize = true;
        button.Margin = new Padding(2, 0, 2, 0);
        button.Padding = new Padding(10, 4, 10, 4);
        button.ForeColor = SystemColors.ControlText;
        button.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point);
        button.TextAlign = ContentAlignment.MiddleCenter;
        button.ToolTipText = toolTip;
    }

    /// <summary>
    /// Wraps a parameterless action as the Click handler. Async callers pass lambdas that await,
    /// which become fire-and-forget. Keys.None leaves the item without a shortcut.
    /// </summary>
    private static void ConfigureMenuItem(
        ToolStripMenuItem item,
        string text,
        Keys shortcut,
        Action action)
    {
        item.Text = text;
        item.ShortcutKeys = shortcut;
        item.Click += (_, _) => action();
    }

    /// <summary>
    /// FlatStyle.System draws the native button. With AutoSize, longer text widens the button past
    /// minimumWidth but never below it, and height stays at least 40.
    /// </summary>
    private static void ConfigureNativeButton(Button button, string text, int minimumWidth)
    {
        button.Text = text;
        button.AutoSize = true;
        button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        button.Anchor = AnchorStyles.None;
        button.MinimumSize = new Size(minimumWidth, 40);
        button.Padding = new Padding(18, 6, 18, 6);
        button.Margin = new Padding(0);
        button.FlatStyle = FlatStyle.System;
        button.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
        button.UseVisualStyleBackColor = true;
    }

    /// <summary>
    /// Each view method repeats the open-document check, so a call with nothing open does nothing,
    /// even though the commands are also disabled then. FitBest shows the whole page.
    /// </summary>
    private void FitPage()
    {
        if (_document is not null)
        {
            _viewer.ZoomMode = PdfViewerZoomMode.FitBest;
        }
    }

    private void FitWidth()
    {
        if (_document is not null)
        {
            _viewer.ZoomMode = PdfViewerZoomMode.FitWidth;
        }
    }

    private void ZoomOut()
    {
        if (_document is not null)
        {
            // Zoom steps act on the viewer's renderer and so change only the watermarked on-screen
            // view.
            _viewer.Renderer.ZoomOut();
        }
    }

    private void ZoomIn()
    {
        if (_document is not null)
        {
            _viewer.Renderer.ZoomIn();
        }
    }

    private async Task ChooseAndOpenAsync()
    {
        // Offers the package extension first, with an all-files fallback; cancelling the dialog
        // opens nothing.
        using var dialog = new OpenFileDialog
        {
            Filter = "Secure PDF (*.securepdf)|*.securepdf|All files (*.*)|*.*",
            Title = "Open protected document"
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            await OpenSecureFileAsync(dialog.FileName);
        }
    }

    private async Task PromptAndOpenUrlAsync()
    {
        // InputBox returns an empty string on Cancel, so cancelling and blank input both fall
        // through without opening anything.
        var url = Microsoft.VisualBasic.Interaction.InputBox(
            "Paste a IxlaTro secure document link or a direct .securepdf URL.",
            "Open secure document URL",
            "");
        if (!string.IsNullOrWhiteSpace(url))
        {
            await OpenSecureUrlAsync(url.Trim());
        }
    }

    /// <summary>
    /// Credentials passed in come from a link; without them, stored credentials prefill the dialog.
    /// Unless the dialog returns OK with both credentials and a selection, nothing changes and the
    /// current document stays open.
    /// </summary>
    private async Task OpenCustomerLibraryAsync(CustomerCredentials? credentials = null)
    {
        using var dialog = new CustomerLibraryDialog(
            _customerAccessClient,
            _device,
            credentials ?? _customerAccessStore.Load());
        if (dialog.ShowDialog(this) != DialogResult.OK ||
            dialog.Credentials is null ||
            dialog.SelectedDocument is null)
        {
            return;
        }

        try
        {
            UseWaitCursor = true;
            SetOpenActionsEnabled(false);
            SetPrintActionEnabled(false);
            SetViewActionsEnabled(false);
            // Credentials are saved before the open, so they persist even if opening the selected
            // document fails.
            _customerAccessStore.Save(dialog.Credentials);
            await OpenCustomerDocumentAsync(
                dialog.Credentials,
                dialog.SelectedDocument.Id);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not open document", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            SetStatus("Open failed.");
        }
        finally
        {
            SetOpenActionsEnabled(true);
            // Command states are re-derived from whatever is open now. The earlier document is
            // still loaded when the failure came before DisplayDocument replaced it.
            SetPrintActionEnabled(_license?.AllowPrint == true && _license.PrintsRemaining > 0);
            SetViewActionsEnabled(_document is not null);
            UseWaitCursor = false;
        }
    }

    private async Task OpenSecureFileAsync(string fileName)
    {
        try
        {
            UseWaitCursor = true;
            SetOpenActionsEnabled(false);
            SetPrintActionEnabled(false);
            SetViewActionsEnabled(false);
            SetStatus("Reading secure package...");
            // Failures in reading the file, licensing, decrypting or displaying all land in the
            // catch and are shown as a message.
            var package = SecurePackage.Load(fileName);
            await OpenPackageAsync(package);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not open document", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            SetStatus("Open failed.");
        }
        finally
        {
            SetOpenActionsEnabled(true);
            SetPrintActionEnabled(_license?.AllowPrint == true && _license.PrintsRemaining > 0);
            SetViewActionsEnabled(_document is not null);
            UseWaitCursor = false;
        }
    }

    private async Task OpenSecureUrlAsync(string rawUrl)
    {
        try
        {
            UseWaitCursor = true;
            SetOpenActionsEnabled(false);
            SetPrintActionEnabled(false);
            SetViewActionsEnabled(false);

            var url = NormalizeUrl(rawUrl);
            // Custom-scheme links carry credentials in the query: server, customerCode and
            // accessToken are required and grantId is optional. With a grant, that document opens
            // directly; without one, the library dialog opens prefilled.
            if (string.Equals(url.Scheme, "ixlatro-secure", StringComparison.OrdinalIgnoreCase))
            {
                var query = ParseQuery(url);
                if (!query.TryGetValue("server", out var server) ||
                    !query.TryGetValue("customerCode", out var customerCode) ||
                    !query.TryGetValue("accessToken", out var accessToken))
                {
                    throw new InvalidOperationException("This IxlaTro secure link is incomplete.");
                }
                query.TryGetValue("grantId", out var grantId);
                await ActivateAndOpenCustomerDocumentAsync(
                    new CustomerCredentials
                    {
                        ServerUrl = server,
                        CustomerCode = customerCode,
                        AccessToken = accessToken
                    },
                    grantId ?? "");
                return;
            }

            if (url.AbsolutePath.Contains("/desktop/", StringComparison.OrdinalIgnoreCase))
            {
                SetStatus("Checking secure delivery link...");
                var token = url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Last();
                var infoUrl = new Uri(url.GetLeftPart(UriPartial.Authority) + "/api/desktop/" + token + "/info");
                var info = await _http.GetFromJsonAsync<DesktopInfoResponse>(infoUrl)
                    ?? throw new InvalidOperationException("The delivery link did not return document information.");
                // If the info reply carries a customer code and access token, the document opens
                // through the library, with the link's host as server; otherwise a legacy package
                // is downloaded.
                if (!string.IsNullOrWhiteSpace(info.CustomerCode) &&
                    !string.IsNullOrWhiteSpace(info.AccessToken))
                {
                    await ActivateAndOpenCustomerDocumentAsync(
                        new CustomerCredentials
                        {
                            ServerUrl = url.GetLeftPart(UriPartial.Authority),
                            CustomerCode = info.CustomerCode,
                            AccessToken = info.AccessToken
                        },
                        info.GrantId);
                    return;
                }
                SetStatus("Downloading legacy secure package...");
                // DownloadSecurePackageAsync sees the same "/desktop/" path and fetches the info
                // again to find the legacy package URL.
                var packageBytesForDeliveryLink = await DownloadSecurePackageAsync(url);
                var packageForDeliveryLink = SecurePackage.Load(packageBytesForDeliveryLink, rawUrl);
                await OpenPackageAsync(packageForDeliveryLink);
                return;
            }

            SetStatus("Downloading legacy secure package...");
            // Any other URL is fetched directly as a package file.
            var packageBytes = await DownloadSecurePackageAsync(url);
            var package = SecurePackage.Load(packageBytes, rawUrl);
            await OpenPackageAsync(package);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not open URL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            SetStatus("Open URL failed.");
        }
        finally
        {
            SetOpenActionsEnabled(true);
            SetPrintActionEnabled(_license?.AllowPrint == true && _license.PrintsRemaining > 0);
            SetViewActionsEnabled(_document is not null);
            UseWaitCursor = false;
        }
    }

    private async Task OpenPackageAsync(SecurePackage package)
    {
        SetStatus("Checking license with " + package.Header.ServerUrl + "...");
        // The license is requested before decryption because the decryption key comes from the
        // license reply.
        var license = await _licenseClient.RequestLicenseAsync(package, _device);
        SetStatus("Decrypting document...");
        var pdfBytes = package.Decrypt(license.Key);
        // Checks the first five bytes for the "%PDF-" signature. Math.Min keeps the slice in
        // range, so a payload shorter than five bytes fails the check instead of throwing.
        if (!pdfBytes.AsSpan(0, Math.Min(5, pdfBytes.Length)).SequenceEqual("%PDF-"u8))
        {
            throw new InvalidDataException("The decrypted payload is not a valid PDF.");
        }

        // Passing the package with no credentials and an empty grant marks this as package-backed,
        // which PrintAsync uses to pick the license client for approval.
        DisplayDocument(pdfBytes, license, package, null, "");
    }

    private async Task ActivateAndOpenCustomerDocumentAsync(
        CustomerCredentials credentials,
        string grantId)
    {
        // Incomplete credentials are rejected before any network call.
        if (!credentials.IsComplete)
        {
            throw new InvalidOperationException("This IxlaTro secure link is incomplete.");
        }
        // Without a grant id the link only identifies the customer, so the library dialog opens
        // with these credentials for the user to choose a document.
        if (string.IsNullOrWhiteSpace(grantId))
        {
            await OpenCustomerLibraryAsync(credentials);
            return;
        }

        SetStatus("Activating secure document library...");
        // Activation for this device comes before saving and opening; if it throws, the
        // credentials are not stored.
        await _customerAccessClient.ActivateAsync(credentials, _device);
        _customerAccessStore.Save(credentials);
        await OpenCustomerDocumentAsync(credentials, grantId);
    }

    private async Task OpenCustomerDocumentAsync(
        CustomerCredentials credentials,
        string grantId)
    {
        SetStatus("Opening protected document from secure library...");
        var opened = await _customerAccessClient.OpenAsync(
            credentials,
            _device,
            grantId);
        // Unlike the package path, the payload is decrypted here without a separately passed key.
        var pdfBytes = opened.Payload.Decrypt();
        if (!pdfBytes.AsSpan(0, Math.Min(5, pdfBytes.Length)).SequenceEqual("%PDF-"u8))
        {
            throw new InvalidDataException(
                "The secure delivery payload is not a valid PDF.");
        }

        // The GrantId returned by the server is stored, not the one requested, and the package is
        // null, so printing uses library approval.
        DisplayDocument(
            pdfBytes,
            opened.License,
            null,
            credentials,
            opened.GrantId);
    }

    private void DisplayDocument(
        byte[] pdfBytes,
        LicenseResponse license,
        SecurePackage? package,
        CustomerCredentials? credentials,
        string customerGrantId)
    {
        SetStatus("Preparing protected view...");
        // The watermark is built before the old document is disposed, so a failure here leaves the
        // current document and its state untouched.
        var screenPdfBytes = ScreenWatermarkPdf.Create(
            pdfBytes,
            license,
            _device);

        // From here the old document and all its state are dropped, and the fields are set again
        // as one group.
        DisposeDocument();
        _package = package;
        _customerCredentials = credentials;
        _customerGrantId = customerGrantId;
        _license = license;
        // Read-only streams over the byte arrays that must outlive the PdfDocument objects loaded
        // from them.
        _documentStream = new MemoryStream(pdfBytes, writable: false);
        _document = PdfDocument.Load(this, _documentStream);
        _screenDocumentStream = new MemoryStream(screenPdfBytes, writable: false);
        _screenDocument = PdfDocument.Load(this, _screenDocumentStream);
        // The viewer shows only the watermarked copy; the plain _document is kept for printing.
        _viewer.Document = _screenDocument;
        Text = "IxlaTro Secure PDF Viewer - " + license.DocumentName;
        UpdateDocumentHeader();
        _viewer.Renderer.Invalidate();
        SetStatus($"Opened. {license.OpensRemaining} open(s) remaining. Device: {_device.Name}");
    }

    private async Task<byte[]> DownloadSecurePackageAsync(Uri url)
    {
        if (url.AbsolutePath.Contains("/desktop/", StringComparison.OrdinalIgnoreCase))
        {
            var token = url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Last();
            var infoUrl = new Uri(url.GetLeftPart(UriPartial.Authority) + "/api/desktop/" + token + "/info");
            var info = await _http.GetFromJsonAsync<DesktopInfoResponse>(infoUrl)
                ?? throw new InvalidOperationException("The delivery link did not return document information.");
            if (string.IsNullOrWhiteSpace(info.LegacyPackageUrl))
            {
                throw new InvalidOperationException(
                    "This delivery is available from the IxlaTro secure document library.");
            }
            url = new Uri(url, info.LegacyPackageUrl);
        }

        using var response = await _http.GetAsync(url);
        if (!response.IsSuccessStatusCode)
        {
            // A non-success reply throws with the numeric status, for example "(404)".
            throw new InvalidOperationException($"Could not download protected document ({(int)response.StatusCode}).");
        }

        // The whole package is read into memory before loading.
        return await response.Content.ReadAsByteArrayAsync();
    }

    private static Uri NormalizeUrl(string value)
    {
        if (Uri.TryCreate(value, UriKind.Absolute, out var absolute))
        {
            return absolute;
        }
        if (Uri.TryCreate("https://" + value, UriKind.Absolute, out var withScheme))
        {
            return withScheme;
        }
        throw new InvalidOperationException("Enter a valid secure document URL.");
    }

    private static Dictionary<string, string> ParseQuery(Uri url)
    {
        // Splits on '&', then on the first '=' only, so values may contain '='; pairs without '='
        // are dropped. Keys are case-insensitive, and a repeated key makes ToDictionary throw. '+'
        // becomes a space before unescaping, so "%2B" still yields '+'. For example
        // "a=1&b=x%3Dy&c" gives a="1", b="x=y".
        return url.Query
            .TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .Where(parts => parts.Length == 2)
            .ToDictionary(
                parts => Uri.UnescapeDataString(parts[0]),
                parts => Uri.UnescapeDataString(parts[1].Replace('+', ' ')),
                StringComparer.OrdinalIgnoreCase);
    }

    private async Task PrintAsync()
    {
        // Printing needs a license, a plain document and an approval route: either a package, or
        // library credentials with a grant id. Otherwise the call does nothing.
        if (_license is null ||
            _document is null ||
            (_package is null &&
             (_customerCredentials is null ||
              string.IsNullOrWhiteSpace(_customerGrantId))))
        {
            return;
        }

        // The dialog lists only policy-allowed printers, yet the chosen name is checked again
        // below against fresh printer info.
        var allowedPrinters = PrinterPolicy.GetAllowedPrinters();
        using var dialog = new PrintSelectionDialog(allowedPrinters, _license.DocumentName);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            // The quota is consumed only by the server approval, so every exit before that request
            // leaves it unused, as each status message states.
            SetStatus("Print cancelled. Quota was not used.");
            return;
        }

        var printerName = dialog.SelectedPrinterName;
        var info = PrinterPolicy.GetPrinterInfo(printerName);
        if (!PrinterPolicy.IsAllowed(info))
        {
            MessageBox.Show(this, "'" + printerName + "' looks like a virtual/document printer and was blocked.", "Printer blocked", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            SetStatus("Virtual/document printer blocked. Quota was not used.");
            return;
        }

        // Copies is fixed at 1 and print-to-file is off; duplex and colour come from the dialog.
        var printerSettings = new PrinterSettings
        {
            PrinterName = printerName,
            Copies = 1,
            Duplex = dialog.SelectedDuplex,
            PrintToFile = false
        };
        if (!printerSettings.IsValid)
        {
            MessageBox.Show(this, "The selected printer is not available.", "Printer unavailable", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            SetStatus("Printer unavailable. Quota was not used.");
            return;
        }

        // Prints from _document, the copy without the screen watermark.
        using var printDocument = _document.CreatePrintDocument(PdfPrintMode.ShrinkToMargin);
        printDocument.DocumentName = _license.DocumentName;
        printDocument.PrinterSettings = printerSettings;
        printDocument.DefaultPageSettings.Color = dialog.PrintInColor;
        try
        {
            UseWaitCursor = true;
            SetPrintActionEnabled(false);
            SetStatus("Requesting print approval...");
            // Library documents, with credentials and a grant id, get approval from the customer
            // access client; package documents get it from the license client. Both send the
            // printer info checked above.
            var approval = _customerCredentials is not null &&
                           !string.IsNullOrWhiteSpace(_customerGrantId)
                ? await _customerAccessClient.RequestPrintApprovalAsync(
                    _customerCredentials,
                    _device,
                    _customerGrantId,
                    info)
                : await _licenseClient.RequestPrintApprovalAsync(_package!, _device, info);
            SetStatus("Printing to " + printerName + "...");
            // Printing starts only after approval. If approval throws, nothing prints; if Print
            // throws after approval, the local count is left as it was.
            printDocument.Print();
            // The remaining count comes from the approval reply; UpdateDocumentHeader then
            // disables printing once it reaches zero.
            _license.PrintsRemaining = approval.PrintsRemaining;
            UpdateDocumentHeader();
            SetStatus($"Print sent. {_license.PrintsRemaining} print(s) remaining.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Print failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // On failure the print command is re-enabled from the current license, since it was
            // disabled before the approval request.
            SetPrintActionEnabled(_license.AllowPrint && _license.PrintsRemaining > 0);
            SetStatus("Print failed.");
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    private void SetStatus(string message)
    {
        _statusLabel.Text = message;
    }

    /// <summary>
    /// Covers all nine open entry points across toolbar, menus and the empty-state panel.
    /// </summary>
    private void SetOpenActionsEnabled(bool enabled)
    {
        _openButton.Enabled = enabled;
        _openUrlButton.Enabled = enabled;
        _libraryButton.Enabled = enabled;
        _openFileMenuItem.Enabled = enabled;
        _openUrlMenuItem.Enabled = enabled;
        _openLibraryMenuItem.Enabled = enabled;
        _emptyOpenButton.Enabled = enabled;
        _emptyOpenUrlButton.Enabled = enabled;
        _emptyLibraryButton.Enabled = enabled;
    }

    private void SetPrintActionEnabled(bool enabled)
    {
        _printButton.Enabled = enabled;
        _printMenuItem.Enabled = enabled;
    }

    /// <summary>
    /// Covers the four view commands in both the toolbar and the View menu.
    /// </summary>
    private void SetViewActionsEnabled(bool enabled)
    {
        _fitPageButton.Enabled = enabled;
        _fitWidthButton.Enabled = enabled;
        _zoomOutButton.Enabled = enabled;
        _zoomInButton.Enabled = enabled;
        _fitPageMenuItem.Enabled = enabled;
        _fitWidthMenuItem.Enabled = enabled;
        _zoomOutMenuItem.Enabled = enabled;
        _zoomInMenuItem.Enabled = enabled;
    }

    private void UpdateDocumentHeader()
    {
        // A document counts as open only when both license and document are set. Otherwise the
        // empty-state texts and overlay are shown, and print and view are disabled.
        if (_license is null || _document is null)
        {
            _documentLabel.Text = "No document open";
            _printQuotaLabel.Text = "Printing unavailable";
            SetPrintActionEnabled(false);
            SetViewActionsEnabled(false);
            _emptyStatePanel.Visible = true;
            return;
        }

        _documentLabel.Text = _license.DocumentName;
        // For example, AllowPrint true with PrintsRemaining 0 shows "Prints remaining: 0" with the
        // print command disabled.
        _printQuotaLabel.Text = _license.AllowPrint
            ? $"Prints remaining: {_license.PrintsRemaining}"
            : "Printing disabled";
        SetPrintActionEnabled(_license.AllowPrint && _license.PrintsRemaining > 0);
        SetViewActionsEnabled(true);
        _emptyStatePanel.Visible = false;
    }

    private void DisposeDocument()
    {
        // Detaches the viewer first, then disposes each document before its stream. All
        // per-document state is cleared, so PrintAsync's guard fails until the next open.
        _viewer.Document = null;
        _screenDocument?.Dispose();
        _screenDocument = null;
        _screenDocumentStream?.Dispose();
        _screenDocumentStream = null;
        _document?.Dispose();
        _document = null;
        _documentStream?.Dispose();
        _documentStream = null;
        _license = null;
        _package = null;
        _customerCredentials = null;
        _customerGrantId = "";
        UpdateDocumentHeader();
        _viewer.Invalidate();
    }
}
