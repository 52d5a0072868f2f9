/*
 * Holds one update's version, installer location, SHA-256 string, mandatory flag and message.
 */
namespace SecurePdfViewer;

/// <summary>
/// Record equality compares all five values.
/// </summary>
internal sealed record ViewerUpdate(
    Version Version,
    Uri InstallerUri,
    string Sha256,
    bool Mandatory,
    string Message);
