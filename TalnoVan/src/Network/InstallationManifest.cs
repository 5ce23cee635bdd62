namespace TalnoVan.Network;

/// <summary>
/// The wct-integrity.json of an installation: its release and every file with size and SHA-256.
/// </summary>
public sealed record InstallationManifest(int Schema, string Kind, string ReleaseId, string Version, int Protocol,
    IntegrityFile[] Files, string? GameplaySha256 = null);

public sealed record IntegrityFile(string Path, long Size, string Sha256);

public sealed class InstallationIntegrityException : Exception
{
    public InstallationIntegrityException(string message) : base(message) { }
}
