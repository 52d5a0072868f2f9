using System.Security.Cryptography;
using PdfSharpCore.Pdf;

namespace SecurePdfViewer.Tests;

/// <summary>
/// Documents the tests make themselves: a blank PDF, and the same under AES-256-CBC with the
/// test's own key, as a licensed device would receive it.
/// </summary>
internal static class TestData
{
    public static byte[] Pdf(int pages)
    {
        using var document = new PdfDocument();
        for (var i = 0; i < pages; i++)
        {
            document.AddPage();
        }

        using var stream = new MemoryStream();
        document.Save(stream);
        return stream.ToArray();
    }

    public static (string Key, string Iv, string Data) Encrypt(byte[] plain)
    {
        using var aes = Aes.Create();
        aes.KeySize = 256;
        using var encryptor = aes.CreateEncryptor();
        var data = encryptor.TransformFinalBlock(plain, 0, plain.Length);
        return (Convert.ToBase64String(aes.Key), Convert.ToBase64String(aes.IV), Convert.ToBase64String(data));
    }

    public static string Package(string serverUrl, (string Key, string Iv, string Data) cipher)
    {
        return $"{{\"header\": {{\"serverUrl\": \"{serverUrl}\", \"grantToken\": \"grant-7\", \"documentId\": \"doc-7\"}}, " +
               $"\"iv\": \"{cipher.Iv}\", \"payload\": \"{cipher.Data}\"}}";
    }
}
