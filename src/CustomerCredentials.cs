/*
 * Holds the server address, customer code and access token under camelCase JSON names; IsComplete
 * is left out of the JSON and needs all three to contain non-whitespace text.
 */
using System.Text.Json.Serialization;

namespace SecurePdfViewer;

internal sealed class CustomerCredentials
{
    [JsonPropertyName("serverUrl")]
    public string ServerUrl { get; set; } = "";

    [JsonPropertyName("customerCode")]
    public string CustomerCode { get; set; } = "";

    [JsonPropertyName("accessToken")]
    public string AccessToken { get; set; } = "";

    [JsonIgnore]
    public bool IsComplete =>
        !string.IsNullOrWhiteSpace(ServerUrl) &&
        !string.IsNullOrWhiteSpace(CustomerCode) &&
        !string.IsNullOrWhiteSpace(AccessToken);
}
