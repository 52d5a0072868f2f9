/*
 * Sends two kinds of POST to the license server named in a package header: a license request and a
 * print-approval request. Both carry a ViewerRequest built from the package and device, and only
 * the print request includes printer details. A non-success status becomes an
 * InvalidOperationException whose message comes from ReadErrorAsync, and a JSON null body also
 * throws. The remaining classes fix the JSON property names for the request body, the nested
 * printer description and the three response shapes.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace SecurePdfViewer;

internal sealed class LicenseClient
{
    /// <summary>
    /// One client with a 20-second timeout serves both requests. A slower server makes the call
    /// fail with a cancellation exception instead of hanging.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Returns the license the server grants. Server-side refusals and transport errors reach the
    /// caller as exceptions rather than as a null or partial result.
    /// </summary>
    public async Task<LicenseResponse> RequestLicenseAsync(
        SecurePackage package,
        DeviceIdentity device,
        CancellationToken cancellationToken = default)
    {
        var url = Combine(package.Header.ServerUrl, "/api/viewer/license");
        // No printer is passed, so the body is sent with "printer": null.
        var request = new ViewerRequest(package, device);

        using var response = await _http.PostAsJsonAsync(url, request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(await ReadErrorAsync(response, cancellationToken));
        }

        // A body of the JSON literal null deserializes to null and is turned into an exception
        // here, so callers never receive a null response.
        return await response.Content.ReadFromJsonAsync<LicenseResponse>(cancellationToken)
            ?? throw new InvalidOperationException("The license server returned an empty response.");
    }

    /// <summary>
    /// Same flow as RequestLicenseAsync, but it includes the chosen printer's details and reads
    /// back only the remaining print count.
    /// </summary>
    public async Task<PrintApprovalResponse> RequestPrintApprovalAsync(
        SecurePackage package,
        DeviceIdentity device,
        PrinterInfo printer,
        CancellationToken cancellationToken = default)
    {
        var url = Combine(package.Header.ServerUrl, "/api/viewer/print");
        var request = new ViewerRequest(package, device, printer);

        using var response = await _http.PostAsJsonAsync(url, request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(await ReadErrorAsync(response, cancellationToken));
        }

        return await response.Content.ReadFromJsonAsync<PrintApprovalResponse>(cancellationToken)
            ?? throw new InvalidOperationException("The license server returned an empty response.");
    }

    internal static string Combine(string serverUrl, string path)
    {
        return serverUrl.TrimEnd('/') + path;
    }

    /// <summary>
    /// Never throws. A body that is not the expected JSON, or has no error text, falls back to a
    /// message with the numeric status code, e.g. "(403)".
    /// </summary>
    internal static async Task<string> ReadErrorAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            // The catch below also covers a cancelled read, which then returns the fallback text
            // instead of propagating.
            var error = await response.Content.ReadFromJsonAsync<ErrorResponse>(cancellationToken);
            // A missing or blank error field (Error stays "") gets the fallback too.
            return string.IsNullOrWhiteSpace(error?.Error)
                ? $"Server rejected the request ({(int)response.StatusCode})."
                : error!.Error;
        }
        catch
        {
            return $"Server rejected the request ({(int)response.StatusCode}).";
        }
    }
}

/// <summary>
/// The request body for both endpoints, filled from the package header and device once per call.
/// AppVersion is taken from the running Windows Forms application.
/// </summary>
internal sealed class ViewerRequest
{
    public ViewerRequest(SecurePackage package, DeviceIdentity device, PrinterInfo? printer = null)
    {
        GrantToken = package.Header.GrantToken;
        DocumentId = package.Header.DocumentId;
        DeviceId = device.Id;
        DeviceName = device.Name;
        AppVersion = System.Windows.Forms.Application.ProductVersion;
        // With no printer, Printer stays null and is serialized as a JSON null rather than left
        // out.
        Printer = printer is null ? null : new PrinterRequest(printer);
    }

    [JsonPropertyName("grantToken")]
    public string GrantToken { get; set; }

    [JsonPropertyName("documentId")]
    public string DocumentId { get; set; }

    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; }

    [JsonPropertyName("deviceName")]
    public string DeviceName { get; set; }

    [JsonPropertyName("appVersion")]
    public string AppVersion { get; set; }

    [JsonPropertyName("printer")]
    public PrinterRequest? Printer { get; set; }
}

/// <summary>
/// A flat copy of every PrinterInfo field, including the fingerprint, so the server sees the same
/// values the local printer policy checked.
/// </summary>
internal sealed class PrinterRequest
{
    public PrinterRequest(PrinterInfo printer)
    {
        Name = printer.Name;
        DriverName = printer.DriverName;
        PortName = printer.PortName;
        IsDefault = printer.IsDefault;
        CanDuplex = printer.CanDuplex;
        SupportsColor = printer.SupportsColor;
        IsLocal = printer.IsLocal;
        IsNetwork = printer.IsNetwork;
        IsShared = printer.IsShared;
        WorkOffline = printer.WorkOffline;
        PrintProcessor = printer.PrintProcessor;
        DataType = printer.DataType;
        Location = printer.Location;
        Comment = printer.Comment;
        Fingerprint = printer.Fingerprint;
    }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("driverName")]
    public string DriverName { get; set; }

    [JsonPropertyName("portName")]
    public string PortName { get; set; }

    [JsonPropertyName("isDefault")]
    public bool IsDefault { get; set; }

    [JsonPropertyName("canDuplex")]
    public bool CanDuplex { get; set; }

    [JsonPropertyName("supportsColor")]
    public bool SupportsColor { get; set; }

    [JsonPropertyName("isLocal")]
    public bool IsLocal { get; set; }

    [JsonPropertyName("isNetwork")]
    public bool IsNetwork { get; set; }

    [JsonPropertyName("isShared")]
    public bool IsShared { get; set; }

    [JsonPropertyName("workOffline")]
    public bool WorkOffline { get; set; }

    [JsonPropertyName("printProcessor")]
    public string PrintProcessor { get; set; }

    [JsonPropertyName("dataType")]
    public string DataType { get; set; }

    [JsonPropertyName("location")]
    public string Location { get; set; }

    [JsonPropertyName("comment")]
    public string Comment { get; set; }

    [JsonPropertyName("fingerprint")]
    public string Fingerprint { get; set; }
}

/// <summary>
/// Fields absent from the server JSON keep their defaults: "" for strings, 0 for the counts and
/// false for AllowPrint. ExpiresAt is kept as raw text and is not parsed here.
/// </summary>
internal sealed class LicenseResponse
{
    [JsonPropertyName("documentName")]
    public string DocumentName { get; set; } = "";

    [JsonPropertyName("customerName")]
    public string CustomerName { get; set; } = "";

    [JsonPropertyName("customerEmail")]
    public string CustomerEmail { get; set; } = "";

    [JsonPropertyName("key")]
    public string Key { get; set; } = "";

    [JsonPropertyName("expiresAt")]
    public string ExpiresAt { get; set; } = "";

    [JsonPropertyName("opensRemaining")]
    public int OpensRemaining { get; set; }

    [JsonPropertyName("boundDeviceName")]
    public string BoundDeviceName { get; set; } = "";

    [JsonPropertyName("watermark")]
    public string Watermark { get; set; } = "";

    [JsonPropertyName("allowPrint")]
    public bool AllowPrint { get; set; }

    [JsonPropertyName("printsRemaining")]
    public int PrintsRemaining { get; set; }
}

/// <summary>
/// If printsRemaining is missing, the value reads as 0.
/// </summary>
internal sealed class PrintApprovalResponse
{
    [JsonPropertyName("printsRemaining")]
    public int PrintsRemaining { get; set; }
}

internal sealed class ErrorResponse
{
    [JsonPropertyName("error")]
    public string Error { get; set; } = "";
}
