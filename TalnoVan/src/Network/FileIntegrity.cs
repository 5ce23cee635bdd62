/*
 * Checks an installed folder against its JSON manifest of relative paths, sizes and SHA-256
 * hashes. Verify reads the manifest, checks its shape with Validate, optionally matches it to a
 * signed release, scans the tree with RejectUnexpectedCode, and then hashes each listed file with
 * VerifyFile. Every path goes through CheckedPath, which uses SafePath, so reserved names, escapes
 * from the root and reparse points are refused. Every failure surfaces as
 * InstallationIntegrityException.
 */
using System.Security.Cryptography;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TalnoVan.Network;

public sealed record ReleaseHealthJob(
    string Nonce,
    DateTimeOffset ExpiresAt,
    bool ExpectIntegrityFailure = false,
    int MinimumRuntimeMs = 6500);

public static class FileIntegrity
{
    /// <summary>
    /// The manifest cannot list itself, and it is exempt from the unexpected-code scan.
    /// </summary>
    public const string ManifestName = "wct-integrity.json";
    public const int MaximumManifestBytes = 1_048_576;
    public const int MaximumFiles = 4096;

    /// <summary>
    /// Reads the manifest, checks that it matches the signed release when one is given, rejects
    /// uncovered code, then hashes every listed file. Any mismatch throws
    /// InstallationIntegrityException.
    /// </summary>
    public static async Task<InstallationManifest> Verify(
        string root, ReleaseDescriptor release, CancellationToken ct)
    {
        // The manifest path passes the same link and escape checks as any listed file.
        var manifestPath = CheckedPath(root, ManifestName);
        var manifestBytes = await File.ReadAllBytesAsync(manifestPath, ct);
        // The size limit is checked before deserializing, so an oversized manifest is never
        // parsed.
        if (manifestBytes.Length > MaximumManifestBytes)
            throw new InstallationIntegrityException("Installation manifest is outside its limit.");

        var manifest = JsonSerializer.Deserialize<InstallationManifest>(manifestBytes, Protocol.Json)
            ?? throw new InstallationIntegrityException("Installation manifest is unreadable.");
        Validate(manifest);
        // Matching the id, version and signed manifest hash stops a validly shaped manifest from
        // another release, or one rewritten with edited files, being swapped in; the launcher's
        // own folder is checked with no release.
        if (release is not null && (manifest.ReleaseId != release.Id || manifest.Version != release.Version ||
            !Convert.ToHexString(SHA256.HashData(manifestBytes)).Equals(release.IntegritySha256, StringComparison.OrdinalIgnoreCase)))
            throw new InstallationIntegrityException("Installation manifest no longer matches its release.");
        // The directory scan runs before hashing, so unlisted code fails without reading every
        // listed file.
        RejectUnexpectedCode(root, manifest.Files, manifest.Kind, ct);

        // Files are hashed one at a time, and the first mismatch throws without checking the rest.
        foreach (var file in manifest.Files)
            await VerifyFile(root, file, ct);
        return manifest;
    }

    /// <summary>
    /// Rejects an unsupported schema or kind, a ReleaseId containing '/', a Version outside 1 to 95
    /// characters, a non-positive protocol, and an empty or oversized file list. GameplaySha256 is
    /// optional, but if present it must be exactly 64 hex digits.
    /// </summary>
    public static void Validate(InstallationManifest manifest)
    {
        if (manifest is null || manifest.Schema != 1 ||
            manifest.Kind is not ("game" or "launcher") ||
            !ReleaseTrust.IsRelativePath(manifest.ReleaseId) || manifest.ReleaseId.Contains('/') ||
            manifest.Version is not { Length: > 0 and < 96 } || manifest.Protocol <= 0 ||
            manifest.Files is null ||
            manifest.Files.Length > MaximumFiles || manifest.Files.Length == 0 ||
            (!string.IsNullOrEmpty(manifest.GameplaySha256) &&
             (manifest.GameplaySha256.Length != 64 ||
              !manifest.GameplaySha256.All(Uri.IsHexDigit))))
            throw new InstallationIntegrityException("Invalid installation manifest schema.");

        // The comparison is case-insensitive, so "Data/a.pck" and "data/A.pck" count as a
        // duplicate entry.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long size = 0;
        foreach (var file in manifest.Files)
        {
            // 4L << 30 is 4 GiB, the largest size allowed for a single file.
            if (file is null || !SafePath(file.Path) ||
                file.Path.Equals(ManifestName, StringComparison.OrdinalIgnoreCase) ||
                !paths.Add(file.Path) || file.Size is < 0 or > 4L << 30 ||
                file.Sha256?.Length != 64 || !file.Sha256.All(Uri.IsHexDigit))
                throw new InstallationIntegrityException("Unsafe installation manifest entry.");
            // checked makes an overflow throw instead of wrapping. 8L << 30 is 8 GiB, so two 4 GiB
            // files pass exactly, and one more byte fails.
            size = checked(size + file.Size);
            if (size > 8L << 30) throw new InstallationIntegrityException("Installation exceeds the size limit.");
        }
        // At least one listed path must end in .exe.
        if (!manifest.Files.Any(f => f.Path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)))
            throw new InstallationIntegrityException("Installation executable is not covered by the signature.");
    }

    /// <summary>
    /// Missing files and directories become integrity exceptions, while other I/O errors propagate
    /// unchanged.
    /// </summary>
    public static async Task VerifyFile(string root, IntegrityFile file, CancellationToken ct)
    {
        var path = CheckedPath(root, file.Path);
        try
        {
            // FileShare.Read blocks writers while the file is read, and 128 KiB is the read buffer
            // size.
            await using var input = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024,
                FileOptions.Asynchronous);
            // The length is compared first, so a size mismatch skips hashing.
            if (input.Length != file.Size ||
                !Convert.ToHexString(await SHA256.HashDataAsync(input, ct))
                    .Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InstallationIntegrityException("Installation file was changed. Repair the installation.");
        }
        catch (FileNotFoundException)
        {
            throw new InstallationIntegrityException("Installation file is missing. Repair the installation.");
        }
        catch (DirectoryNotFoundException)
        {
            throw new InstallationIntegrityException("Installation directory is missing. Repair the installation.");
        }
    }

    /// <summary>
    /// With root C:\Games\T, "x/y" resolves to C:\Games\T\x\y and passes. The trailing separator in
    /// the prefix check stops C:\Games\T2 from matching as if it were inside the root.
    /// </summary>
    public static string CheckedPath(string root, string relative)
    {
        if (!SafePath(relative)) throw new InstallationIntegrityException("Unsafe installation path.");
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var path = Path.GetFullPath(Path.Combine(
            root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) +
                Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InstallationIntegrityException("Installation path escaped its directory.");
        // Walks up from the target to the root inclusive, and rejects a reparse point on any
        // existing component, including the target itself.
        for (var walk = path; walk != null; walk = Path.GetDirectoryName(walk))
        {
            if ((System.IO.File.Exists(walk) || Directory.Exists(walk)) &&
                (System.IO.File.GetAttributes(walk) & FileAttributes.ReparsePoint) != 0)
                throw new InstallationIntegrityException("Installation cannot contain symbolic links.");
            if (walk.Equals(root, StringComparison.OrdinalIgnoreCase)) break;
        }
        return path;
    }

    /// <summary>
    /// An iterative depth-first walk using an explicit stack. All entries, including directories,
    /// count toward the 20000 limit, and a link anywhere throws.
    /// </summary>
    private static void RejectUnexpectedCode(string root, IntegrityFile[] files, string kind, CancellationToken ct)
    {
        var covered = new HashSet<string>(files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        var pending = new Stack<string>();
        pending.Push(root);
        var entries = 0;
        while (pending.Count > 0)
        {
            foreach (var path in Directory.EnumerateFileSystemEntries(pending.Pop()))
            {
                ct.ThrowIfCancellationRequested();
                if (++entries > 20000) throw new InstallationIntegrityException("Too many files in installation.");
                var attributes = System.IO.File.GetAttributes(path);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InstallationIntegrityException("Unexpected link in installation.");
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    pending.Push(path);
                    continue;
                }
                // Separators are normalized to '/' so the path can be compared with manifest
                // entries.
                var relative = Path.GetRelativePath(root, path).Replace('\\', '/');
                var extension = Path.GetExtension(path).ToLowerInvariant();
                // Launcher folders may contain unlisted top-level files such as unins000.exe. The
                // same files in a subfolder still need coverage.
                if (kind == "launcher" && !relative.Contains('/') &&
                    Regex.IsMatch(relative, @"\Aunins[0-9]{3}\.(exe|dat|msg)\z",
                        RegexOptions.IgnoreCase))
                    continue;
                // Only these extensions must be listed, so other unlisted files, such as images,
                // are allowed.
                if (extension is ".dll" or ".exe" or ".pck" or ".cfg" or ".json" or
                    ".tscn" or ".tres" or ".gd" or ".cs" or ".gdextension" &&
                    !relative.Equals(ManifestName, StringComparison.OrdinalIgnoreCase) &&
                    !covered.Contains(relative))
                    throw new InstallationIntegrityException("Unexpected executable or configuration file. Repair the installation.");
            }
        }
    }

    /// <summary>
    /// Each segment must not end in a dot or a space, and its part before the first dot must not be
    /// a device name. For example, "nul.txt" and "COM1.dll" fail, while "COM10" has length 5 and
    /// passes.
    /// </summary>
    private static bool SafePath(string path) =>
        ReleaseTrust.IsRelativePath(path) && path.Split('/').All(segment =>
        {
            if (segment.EndsWith('.') || segment.EndsWith(' ')) return false;
            var reserved = segment.Split('.')[0].ToUpperInvariant();
            return reserved is not ("CON" or "PRN" or "AUX" or "NUL" or "CLOCK$") &&
                !(reserved.Length == 4 &&
                  (reserved.StartsWith("COM") || reserved.StartsWith("LPT")) &&
                  reserved[3] is >= '0' and <= '9');
        });
}
