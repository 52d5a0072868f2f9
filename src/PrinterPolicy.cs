/*
 * Decides which installed printers may be used. Names come from PrinterSettings.InstalledPrinters
 * and are enriched with driver, port and other details from a WMI Win32_Printer query. A printer
 * is refused when its combined lowercase text contains a blocked phrase, its port starts with a
 * blocked prefix, it looks like a Remote Desktop redirected port, or its port ends in ".pdf" or
 * ".xps". Allowed printers are listed with the default first, then by name. A printer missing from
 * WMI keeps an empty driver and port, so only its name can trigger a block.
 */
using System.Drawing.Printing;
using System.Management;

namespace SecurePdfViewer;

internal static class PrinterPolicy
{
    /// <summary>
    /// Matched as substrings of all text fields joined together. Broad entries such as "writer",
    /// "virtual" or "pdf" therefore block a printer if they appear anywhere, even in its location
    /// or comment.
    /// </summary>
    private static readonly string[] BlockedText =
    [
        "pdf",
        "xps",
        "onenote",
        "fax",
        "document writer",
        "document converter",
        "microsoft print to",
        "microsoft xps",
        "print to file",
        "save as",
        "writer",
        "adobe",
        "acrobat",
        "bluebeam",
        "cute",
        "foxit",
        "nitro",
        "bullzip",
        "dopdf",
        "win2pdf",
        "pdf995",
        "pdf architect",
        "pdf-xchange",
        "clawpdf",
        "pdfcreator",
        "pdf24",
        "primopdf",
        "biopdf",
        "universal document converter",
        "imageprinter",
        "snagit",
        "paperport",
        "ghostscript",
        "redmon",
        "cups-pdf",
        "virtual",
        "file printer",
        "send to",
        "anydesk",
        "teamviewer",
        "tsprint",
        "redirected",
        "cloud print"
    ];

    /// <summary>
    /// Matched as prefixes of the trimmed, lowercased port. For example, "FILE:" becomes "file:"
    /// and "PDFPort:1" becomes "pdfport:1", and both are blocked.
    /// </summary>
    private static readonly string[] BlockedPorts =
    [
        "file:",
        "nul:",
        "portprompt:",
        "shrfax:",
        "xpsport:",
        "pdfport:"
    ];

    /// <summary>
    /// Default printers sort first because true orders above false in a descending sort. Ties are
    /// broken by a culture-aware, case-insensitive name comparison.
    /// </summary>
    public static IReadOnlyList<PrinterInfo> GetAllowedPrinters()
    {
        return GetInstalledPrinters()
            .Where(IsAllowed)
            .OrderByDescending(printer => printer.IsDefault)
            .ThenBy(printer => printer.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// An unknown name yields a placeholder with an empty driver and port and SupportsColor true.
    /// Every other flag is false.
    /// </summary>
    public static PrinterInfo GetPrinterInfo(string printerName)
    {
        return GetInstalledPrinters()
            .FirstOrDefault(printer => string.Equals(printer.Name, printerName, StringComparison.OrdinalIgnoreCase))
            ?? new PrinterInfo(printerName, "", "", false, false, true, false, false, false, false, "", "", "", "");
    }

    public static bool IsAllowed(PrinterInfo printer)
    {
        return !LooksLikeVirtualPrinter(printer);
    }

    public static bool LooksLikeVirtualPrinter(PrinterInfo printer)
    {
        // Fields are joined with single spaces, so a phrase can match across a field boundary. For
        // example, a name ending in "save" followed by a driver starting with "as" contains "save
        // as".
        var printerText = string.Join(" ", [
            printer.Name,
            printer.DriverName,
            printer.PortName,
            printer.PrintProcessor,
            printer.DataType,
            printer.Location,
            printer.Comment
        ]).ToLowerInvariant();

        if (BlockedText.Any(printerText.Contains))
        {
            return true;
        }

        var port = printer.PortName.Trim().ToLowerInvariant();
        if (BlockedPorts.Any(blocked => port == blocked || port.StartsWith(blocked, StringComparison.Ordinal)))
        {
            return true;
        }

        if (LooksLikeRedirectedPort(port))
        {
            return true;
        }

        // This catches ports that are file paths, such as "c:\out\doc.pdf".
        return port.EndsWith(".pdf", StringComparison.Ordinal) || port.EndsWith(".xps", StringComparison.Ordinal);
    }

    /// <summary>
    /// Printers that WMI reports but that are not in InstalledPrinters are dropped. Installed
    /// printers without WMI details get an empty driver and port, with the default flag taken from
    /// IsDefaultPrinter.
    /// </summary>
    private static IReadOnlyList<PrinterInfo> GetInstalledPrinters()
    {
        var details = TryReadPrinterDetails();
        return PrinterSettings.InstalledPrinters
            .Cast<string>()
            .Select(name => details.TryGetValue(name, out var info)
                ? info
                : PrinterInfoFromSettings(name, "", "", IsDefaultPrinter(name)))
            .ToList();
    }

    private static Dictionary<string, PrinterInfo> TryReadPrinterDetails()
    {
        // Case-insensitive keys let WMI names match InstalledPrinters names that differ only in
        // case.
        var result = new Dictionary<string, PrinterInfo>(StringComparer.OrdinalIgnoreCase);
        try
        {
            const string query = "SELECT Name, DriverName, PortName, Default, Local, Network, Shared, WorkOffline, PrintProcessor, Datatype, Location, Comment FROM Win32_Printer";
            using var searcher = new ManagementObjectSearcher(query);
            using var printers = searcher.Get();
            foreach (ManagementObject printer in printers)
            {
                var name = StringProperty(printer, "Name");
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                // If WMI reports the same name twice, the later entry overwrites the earlier one.
                result[name] = PrinterInfoFromSettings(
                    name,
                    StringProperty(printer, "DriverName"),
                    StringProperty(printer, "PortName"),
                    BoolProperty(printer, "Default"),
                    BoolProperty(printer, "Local"),
                    BoolProperty(printer, "Network"),
                    BoolProperty(printer, "Shared"),
                    BoolProperty(printer, "WorkOffline"),
                    StringProperty(printer, "PrintProcessor"),
                    StringProperty(printer, "Datatype"),
                    StringProperty(printer, "Location"),
                    StringProperty(printer, "Comment"));
            }
        }
        catch (NotImplementedException)
        {
            // Mono has no WMI, so every printer takes the fallback. Any other failure is raised:
            // printers whose driver and port could not be read are not passed.
        }

        return result;
    }

    /// <summary>
    /// Adds duplex and color support read through PrinterSettings. If the printer is invalid or the
    /// query throws, CanDuplex falls back to false and SupportsColor to true.
    /// </summary>
    private static PrinterInfo PrinterInfoFromSettings(
        string name,
        string driverName,
        string portName,
        bool isDefault,
        bool isLocal = false,
        bool isNetwork = false,
        bool isShared = false,
        bool workOffline = false,
        string printProcessor = "",
        string dataType = "",
        string location = "",
        string comment = "")
    {
        try
        {
            var settings = new PrinterSettings { PrinterName = name };
            if (settings.IsValid)
            {
                return new PrinterInfo(
                    name,
                    driverName,
                    portName,
                    isDefault,
                    settings.CanDuplex,
                    settings.SupportsColor,
                    isLocal,
                    isNetwork,
                    isShared,
                    workOffline,
                    printProcessor,
                    dataType,
                    location,
                    comment);
            }
        }
        catch
        {
        }

        return new PrinterInfo(
            name,
            driverName,
            portName,
            isDefault,
            false,
            true,
            isLocal,
            isNetwork,
            isShared,
            workOffline,
            printProcessor,
            dataType,
            location,
            comment);
    }

    /// <summary>
    /// Expects a port that is already trimmed and lowercased. For example, "ts001" matches, while
    /// "ts" alone or "tsx" does not.
    /// </summary>
    private static bool LooksLikeRedirectedPort(string port)
    {
        if (port.Contains("redirect", StringComparison.Ordinal) || port.Contains("rdp", StringComparison.Ordinal))
        {
            return true;
        }

        // Remote Desktop client printers normally use ports such as TS001.
        return port.StartsWith("ts", StringComparison.Ordinal)
            && port.Skip(2).TakeWhile(char.IsDigit).Any();
    }

    /// <summary>
    /// A null object, a missing property or a null value all give "".
    /// </summary>
    private static string StringProperty(ManagementBaseObject? value, string propertyName)
    {
        try
        {
            return Convert.ToString(value?[propertyName]) ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// A null or missing value gives false, and so does any value that cannot be converted to a
    /// bool.
    /// </summary>
    private static bool BoolProperty(ManagementBaseObject? value, string propertyName)
    {
        try
        {
            return Convert.ToBoolean(value?[propertyName] ?? false);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A new PrinterSettings starts with the system default printer's name, so comparing that name
    /// tells whether this printer is the default. A settings object is created on every call.
    /// </summary>
    private static bool IsDefaultPrinter(string printerName)
    {
        try
        {
            return string.Equals(new PrinterSettings().PrinterName, printerName, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
