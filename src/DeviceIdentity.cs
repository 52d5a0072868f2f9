using System.Security.Cryptography;
using System.Text;

namespace SecurePdfViewer;

/// <summary>
/// This machine as the licence server sees it. The Id is derived from the machine name, so it is
/// the same on every start of the same machine.
/// </summary>
internal sealed class DeviceIdentity
{
    private DeviceIdentity(string id, string name)
    {
        Id = id;
        Name = name;
    }

    public string Id { get; }

    public string Name { get; }

    public static DeviceIdentity Current()
    {
        var name = Environment.MachineName;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("device|" + name.ToUpperInvariant()));
        return new DeviceIdentity(Convert.ToHexString(hash).ToLowerInvariant(), name);
    }
}
