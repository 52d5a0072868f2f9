/*
 * Describes a JSON payload of six string fields. Each defaults to "", so a field missing from the
 * JSON reads as an empty string rather than null.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace SecurePdfViewer;

internal sealed class DesktopInfoResponse
{
    [JsonPropertyName("documentName")]
    public string DocumentName { get; set; } = "";

    [JsonPropertyName("viewerUrl")]
    public string ViewerUrl { get; set; } = "";

    [JsonPropertyName("legacyPackageUrl")]
    public string LegacyPackageUrl { get; set; } = "";

    [JsonPropertyName("customerCode")]
    public string CustomerCode { get; set; } = "";

    [JsonPropertyName("accessToken")]
    public string AccessToken { get; set; } = "";

    [JsonPropertyName("grantId")]
    public string GrantId { get; set; } = "";
}
