using System.Security.Cryptography;
using System.Text;

namespace TalnoVan.Network;

public sealed record DownloadRequest(string ReleaseId);

/// <summary>Url is where the release archive is served.</summary>
public sealed record DownloadGrant(string Url);

/// <summary>What the launcher hands the game over the pipe.</summary>
public sealed record LauncherHandoff(string Server, AccountSession Session);

public static class Headers
{
    public const string HardwareID = "X-Hardware-ID";
}

public static class HardwareIdentity
{
    /// <summary>
    /// Stable for this machine and not secret: the SHA-256 hex of the machine's name.
    /// </summary>
    public static string Current { get; } =
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)));
}

/// <summary>
/// Windows DPAPI for the current user; the protected bytes are kept as base64 text.
/// </summary>
public static class SecretProtection
{
    public static string Protect(string value) => Convert.ToBase64String(
        ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));

    public static string Unprotect(string value) => Encoding.UTF8.GetString(
        ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
}
