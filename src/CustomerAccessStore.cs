using System.Text.Json;

namespace SecurePdfViewer;

/// <summary>
/// The last library credentials, kept as a small JSON file in the user's local application data.
/// </summary>
internal sealed class CustomerAccessStore
{
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "IxlaTro",
        "SecurePdfViewer",
        "customer.json");

    /// <summary>
    /// Null when nothing was saved or the file cannot be read.
    /// </summary>
    public CustomerCredentials? Load()
    {
        try
        {
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<CustomerCredentials>(File.ReadAllText(_path))
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public void Save(CustomerCredentials credentials)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(credentials));
    }
}
