/*
 * Describes a printer as an immutable record with capability flags, and derives a display label
 * and a hashed identity from it. The fingerprint uses only name, driver, port, processor, data
 * type and the local and network flags, so records that differ only in other fields share one
 * fingerprint.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace SecurePdfViewer
{
    /// <summary>
    ///     Immutable, rich printer information
    /// </summary>
    internal sealed record PrinterInfo(
        string Name,
        string DriverName,
        string PortName,
        bool IsDefault,
        bool CanDuplex = false,
        bool SupportsColor = true,
        bool IsLocal = false,
        bool IsNetwork = false,
        bool IsShared = false,
        bool WorkOffline = false,
        string PrintProcessor = "",
        string DataType = "",
        string Location = "",
        string Comment = "")
    {
        public string DisplayName => IsDefault ? $"{Name} (default)" : Name;
        
        public string Fingerprint
        {
            get
            {
                // Create a unique hash string using Name + DriverName + PortName + other details
                var stableString = $"{Name.Trim()}|{DriverName.Trim()}|{PortName.Trim()}|{PrintProcessor.Trim()}|{DataType.Trim()}|{IsLocal}|{IsNetwork}" ;
                // The input is lowercased before hashing, so names differing only in case match.
                // SHA-256's 32 bytes become 64 lowercase hex characters.
                return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(stableString.ToLowerInvariant()))).ToLowerInvariant();
            }
        }
    }
}
