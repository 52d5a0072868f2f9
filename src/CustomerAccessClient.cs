/*
 * Each public call builds a CustomerRequest from the credentials, device and any grant or printer.
 * It POSTs that request as JSON to /api/customer/<action> under the credentials' server address,
 * then either deserializes the reply or, for activation, only checks its status. The untyped
 * PostAsync owns the error path, so the typed overload and ActivateAsync never see a failed
 * response. The Id of a listed CustomerDocument is the grantId that OpenAsync and
 * RequestPrintApprovalAsync expect. The open reply carries a CustomerPayload whose base64 key, IV
 * and data are decrypted through SecurePackage.Decrypt.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace SecurePdfViewer;

/// <summary>
/// The customer's secure library on the document server: device activation, the document list,
/// opening a document and print approval. Any non-success status throws with the server's message.
/// </summary>
internal sealed class CustomerAccessClient
{
    /// <summary>
    /// One client serves every call on this instance. A call that runs past 20 seconds fails with
    /// HttpClient's TaskCanceledException, which is not converted to InvalidOperationException
    /// here.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public async Task ActivateAsync(
        CustomerCredentials credentials,
        DeviceIdentity device,
        CancellationToken cancellationToken = default)
    {
        // The response is disposed at once: activation needs only the success status, and any
        // other status has already thrown inside PostAsync.
        using var response = await PostAsync("activate", new CustomerRequest(credentials, device), credentials, cancellationToken);
    }

    public Task<List<CustomerDocument>> GetDocumentsAsync(
        CustomerCredentials credentials,
        DeviceIdentity device,
        CancellationToken cancellationToken = default)
    {
        return PostAsync<List<CustomerDocument>>("documents", new CustomerRequest(credentials, device), credentials, cancellationToken);
    }

    public Task<CustomerOpenResponse> OpenAsync(
        CustomerCredentials credentials,
        DeviceIdentity device,
        string grantId,
        CancellationToken cancellationToken = default)
    {
        return PostAsync<CustomerOpenResponse>("open", new CustomerRequest(credentials, device, grantId), credentials, cancellationToken);
    }

    public Task<PrintApprovalResponse> RequestPrintApprovalAsync(
        CustomerCredentials credentials,
        DeviceIdentity device,
        string grantId,
        PrinterInfo printer,
        CancellationToken cancellationToken = default)
    {
        return PostAsync<PrintApprovalResponse>("print", new CustomerRequest(credentials, device, grantId, printer), credentials, cancellationToken);
    }

    private async Task<T> PostAsync<T>(
        string action,
        CustomerRequest request,
        CustomerCredentials credentials,
        CancellationToken cancellationToken)
    {
        // A body of JSON null deserializes to null and becomes the InvalidOperationException
        // below. An empty or malformed body throws JsonException from the reader instead. The
        // using disposes the response after the body is read.
        using var response = await PostAsync(action, request, credentials, cancellationToken);
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken)
            ?? throw new InvalidOperationException("The document server returned an empty response.");
    }

    private async Task<HttpResponseMessage> PostAsync(
        string action,
        CustomerRequest request,
        CustomerCredentials credentials,
        CancellationToken cancellationToken)
    {
        // The action is appended to a fixed path, so "documents" targets /api/customer/documents
        // under the server address the user entered.
        var url = LicenseClient.Combine(credentials.ServerUrl, "/api/customer/" + action);
        var response = await _http.PostAsJsonAsync(url, request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // The caller never receives a failed response, so it is disposed here. ReadErrorAsync
            // is awaited inside the using, so the body is read before disposal.
            using (response)
            {
                throw new InvalidOperationException(await LicenseClient.ReadErrorAsync(response, cancellationToken));
            }
        }

        // On success the caller owns the response and must dispose it, as both callers do with
        // using.
        return response;
    }
}

/// <summary>
/// One wire body for every customer endpoint; grantId and printer are null where unused.
/// </summary>
internal sealed class CustomerRequest
{
    public CustomerRequest(
        CustomerCredentials credentials,
        DeviceIdentity device,
        string? grantId = null,
        PrinterInfo? printer = null)
    {
        CustomerCode = credentials.CustomerCode;
        AccessToken = credentials.AccessToken;
        DeviceId = device.Id;
        DeviceName = device.Name;
        AppVersion = System.Windows.Forms.Application.ProductVersion;
        GrantId = grantId;
        // A missing printer stays null. The web serializer defaults used by PostAsJsonAsync still
        // write it as "printer": null rather than omitting it.
        Printer = printer is null ? null : new PrinterRequest(printer);
    }

    [JsonPropertyName("customerCode")]
    public string CustomerCode { get; set; }

    [JsonPropertyName("accessToken")]
    public string AccessToken { get; set; }

    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; }

    [JsonPropertyName("deviceName")]
    public string DeviceName { get; set; }

    [JsonPropertyName("appVersion")]
    public string AppVersion { get; set; }

    [JsonPropertyName("grantId")]
    public string? GrantId { get; set; }

    [JsonPropertyName("printer")]
    public PrinterRequest? Printer { get; set; }
}

/// <summary>
/// A listed item; the library dialog shows DocumentName and hands the whole object back as the
/// selection.
/// </summary>
internal sealed class CustomerDocument
{
    /// <summary>
    /// The grant id, which opens and prints the document.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("documentName")]
    public string DocumentName { get; set; } = "";
}

/// <summary>
/// The initializers give empty objects rather than null when the server omits license or payload.
/// </summary>
internal sealed class CustomerOpenResponse
{
    [JsonPropertyName("grantId")]
    public string GrantId { get; set; } = "";

    [JsonPropertyName("license")]
    public LicenseResponse License { get; set; } = new();

    [JsonPropertyName("payload")]
    public CustomerPayload Payload { get; set; } = new();
}

/// <summary>
/// The document under AES-256-CBC, with its key, as the server hands it to a licensed device.
/// </summary>
internal sealed class CustomerPayload
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = "";

    [JsonPropertyName("iv")]
    public string Iv { get; set; } = "";

    [JsonPropertyName("data")]
    public string Data { get; set; } = "";

    /// <summary>
    /// Base64 or key errors surface as InvalidDataException from SecurePackage.Decrypt.
    /// </summary>
    public byte[] Decrypt()
    {
        return SecurePackage.Decrypt(Key, Iv, Data);
    }
}
