using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TalnoVan.Network;

/// <summary>
/// Trusts a release only when its payload carries the publisher's signature: base64 ECDSA P-256
/// over the SHA-256 of the payload's UTF-8 bytes, checked against the public key below.
/// </summary>
public static class ReleaseTrust
{
    public const int MaximumReleaseBytes = 65_536;

    /// <summary>The publisher's public key (SubjectPublicKeyInfo, base64).</summary>
    private const string PublisherKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEdKH9vHjOav8zeAo4X3pLgnY7/q384f+C0wL7ot8MntuIF/BGXCAtPQxXLmsejeIAlQYIQeffbB+UjJcjE88ZrA==";

    /// <summary>
    /// Returns the payload's bytes once the size and the signature are checked; anything else
    /// throws InvalidDataException.
    /// </summary>
    public static byte[] VerifyPayload(SignedRelease signed, int maximumBytes)
    {
        if (signed?.Payload is null || signed.Signature is null)
            throw new InvalidDataException("The release is not signed.");
        var payload = Encoding.UTF8.GetBytes(signed.Payload);
        if (payload.Length > maximumBytes) throw new InvalidDataException("The signed release is outside its limit.");
        byte[] signature;
        try { signature = Convert.FromBase64String(signed.Signature); }
        catch (FormatException) { throw new InvalidDataException("The release signature is unreadable."); }
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublisherKey), out _);
        if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256))
            throw new InvalidDataException("The release is not signed by its publisher.");
        return payload;
    }

    public static ReleaseDescriptor Verify(SignedRelease signed) =>
        JsonSerializer.Deserialize<ReleaseDescriptor>(VerifyPayload(signed, MaximumReleaseBytes), Protocol.Json)
        ?? throw new InvalidDataException("The signed release is empty.");

    /// <summary>
    /// A non-empty '/'-separated relative path: no empty, "." or ".." segment, no '\' and no ':'.
    /// </summary>
    public static bool IsRelativePath(string path) =>
        !string.IsNullOrEmpty(path) && !path.Contains('\\') && !path.Contains(':') &&
        path.Split('/').All(segment => segment is not ("" or "." or ".."));
}

/// <summary>Release kinds as they stand in a signed release.</summary>
public static class Releases
{
    public const string Game = "game";
}

public static class LauncherProtocol
{
    /// <summary>
    /// Archives are served under this path followed by the release's Path; the launcher update
    /// URL is built on the same path.
    /// </summary>
    public const string ReleaseArchivePath = "/api/updater/download/";
}
