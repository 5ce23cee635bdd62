using System.Text.Json;
using TalnoVan.Network;

namespace TalnoVan.Launcher;

/// <summary>A verified game installation. The path is observed, the release is signed.</summary>
public sealed record InstalledGame(string Root, SignedRelease Signed);

/// <summary>Per-machine launcher state: the session and the installed games.</summary>
public sealed class LauncherStorage
{
    public static string DataDirectory =>
        Environment.GetEnvironmentVariable("WCT_LAUNCHER_DATA")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "TalnoVan", "Launcher");

    public static string DefaultGameDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "TalnoVan", "Game");

    public AccountSession? LoadSession()
    {
        try
        {
            var path = Path.Combine(DataDirectory, "session.json");
            if (!File.Exists(path)) return null;
            // Any failure to read, decrypt or parse the file yields null, so a damaged session
            // just asks for a new sign-in.
            var session = JsonSerializer.Deserialize<AccountSession>(SecretProtection.Unprotect(File.ReadAllText(path)), Protocol.Json);
            // An expired session is ignored so that a fresh sign-in is asked for.
            return session?.ExpiresAt > DateTimeOffset.UtcNow ? session : null;
        }
        catch { return null; }
    }

    public void SaveSession(AccountSession? session)
    {
        Directory.CreateDirectory(DataDirectory);
        var path = Path.Combine(DataDirectory, "session.json");
        // Signing out removes the file; File.Delete does nothing when it is already gone.
        if (session is null) { File.Delete(path); return; }
        AtomicWrite(path, SecretProtection.Protect(JsonSerializer.Serialize(session, Protocol.Json)));
    }

    public Dictionary<string, InstalledGame> LoadGames()
    {
        try
        {
            var path = Path.Combine(DataDirectory, "games.json");
            // A missing or unreadable file lands in the catch and yields an empty list rather than
            // an error.
            var raw = JsonSerializer.Deserialize<Dictionary<string, InstalledGame>>(File.ReadAllText(path), Protocol.Json) ?? [];
            // Only keep entries whose signed release still verifies as a game
            // release for the channel it is stored under.
            return raw.Where(kv => ReleaseTrust.Verify(kv.Value.Signed).Kind == Releases.Game
                                   && ReleaseTrust.Verify(kv.Value.Signed).Channel == kv.Key)
                      .ToDictionary(kv => kv.Key, kv => kv.Value);
        }
        catch { return new(); }
    }

    public void SaveGames(Dictionary<string, InstalledGame> games)
    {
        Directory.CreateDirectory(DataDirectory);
        AtomicWrite(Path.Combine(DataDirectory, "games.json"), JsonSerializer.Serialize(games, Protocol.Json));
    }

    /// <summary>
    /// Writing to a temporary sibling and then moving it over the target means a crash mid-write
    /// leaves the old file intact instead of a truncated one.
    /// </summary>
    public static void AtomicWrite(string path, string contents)
    {
        File.WriteAllText(path + ".tmp", contents);
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
