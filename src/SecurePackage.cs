using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SecurePdfViewer;

/// <summary>
/// A .securepdf file: UTF-8 JSON with the header the licence server needs and the PDF encrypted
/// with AES-256-CBC (PKCS7). The key comes only from the server's licence.
/// </summary>
internal sealed class SecurePackage
{
    [JsonPropertyName("header")]
    public SecurePackageHeader Header { get; set; } = new();

    [JsonPropertyName("iv")]
    public string Iv { get; set; } = "";

    [JsonPropertyName("payload")]
    public string Payload { get; set; } = "";

    public static SecurePackage Load(string fileName)
    {
        return Load(File.ReadAllBytes(fileName), Path.GetFileName(fileName));
    }

    /// <summary>
    /// Throws InvalidDataException when the bytes are not a package with a server, grant and payload.
    /// </summary>
    public static SecurePackage Load(byte[] bytes, string source)
    {
        SecurePackage? package;
        try
        {
            package = JsonSerializer.Deserialize<SecurePackage>(bytes);
        }
        catch (JsonException)
        {
            package = null;
        }

        if (package?.Header is null ||
            string.IsNullOrWhiteSpace(package.Header.ServerUrl) ||
            string.IsNullOrWhiteSpace(package.Header.GrantToken) ||
            string.IsNullOrWhiteSpace(package.Payload))
        {
            throw new InvalidDataException($"'{source}' is not a secure PDF package.");
        }

        return package;
    }

    public byte[] Decrypt(string key)
    {
        return Decrypt(key, Iv, Payload);
    }

    /// <summary>
    /// AES-256-CBC with PKCS7 over base64 key, IV and data, as in packages and library payloads.
    /// </summary>
    internal static byte[] Decrypt(string key, string iv, string data)
    {
        try
        {
            using var aes = Aes.Create();
            aes.Key = Convert.FromBase64String(key);
            aes.IV = Convert.FromBase64String(iv);
            using var decryptor = aes.CreateDecryptor();
            var cipher = Convert.FromBase64String(data);
            return decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            throw new InvalidDataException("The document could not be decrypted with its licence key.", ex);
        }
    }
}

internal sealed class SecurePackageHeader
{
    [JsonPropertyName("serverUrl")]
    public string ServerUrl { get; set; } = "";

    [JsonPropertyName("grantToken")]
    public string GrantToken { get; set; } = "";

    [JsonPropertyName("documentId")]
    public string DocumentId { get; set; } = "";
}
