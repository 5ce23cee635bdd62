// Stand-in release publisher for the stand-in launcher service: it writes an installation's
// wct-integrity.json, zips the folder and signs the release with the stand-in publisher's key.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Strings;
using TalnoVan.Network;

namespace TalnoVan.StandIn;

public static class Publisher
{
    public static SignedRelease Sign(string payload)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "publisher-key.pem")));
        return new(payload, Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256)));
    }

    public static string ReleaseId(string kind, string channel, string version) => $"{kind}-{channel}-{version}";

    /// <summary>Lists every file of the folder in its wct-integrity.json and returns that file's SHA-256.</summary>
    public static string WriteManifest(string folder, string kind, string id, string version)
    {
        var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(folder, file).Replace('\\', '/'))
            .Where(path => path != FileIntegrity.ManifestName)
            .Select(path => new IntegrityFile(path, new FileInfo(Path.Combine(folder, path)).Length,
                Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(folder, path))))))
            .ToArray();
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new InstallationManifest(1, kind, id, version, Protocol.Version, files), Protocol.Json);
        File.WriteAllBytes(Path.Combine(folder, FileIntegrity.ManifestName), manifest);
        return Convert.ToHexString(SHA256.HashData(manifest));
    }

    /// <summary>
    /// Makes a launcher folder startable: its executable under the name the Updater requires, and
    /// its manifest of kind launcher with this version.
    /// </summary>
    public static string PrepareLauncher(string folder, string version, string executable)
    {
        var target = Path.Combine(folder, Messages.ExecutableFileName());
        if (!File.Exists(target)) File.Copy(Path.Combine(folder, executable), target);
        return WriteManifest(folder, "launcher", ReleaseId("launcher", "live", version), version);
    }

    /// <summary>Zips the folder with its manifest into output and signs the release.</summary>
    public static SignedRelease Publish(string folder, string kind, string channel, string version, string executable, string output)
    {
        var id = ReleaseId(kind, channel, version);
        var integrity = kind == "launcher" ? PrepareLauncher(folder, version, executable) : WriteManifest(folder, kind, id, version);
        var zip = Path.Combine(output, id + ".zip");
        File.Delete(zip);
        ZipFile.CreateFromDirectory(folder, zip);
        var release = new ReleaseDescriptor(id, kind, channel, version, DateTimeOffset.UtcNow, id + ".zip", new FileInfo(zip).Length,
            Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip))), kind == "launcher" ? Messages.ExecutableFileName() : executable,
            Protocol.Version, IntegritySha256: integrity);
        return Sign(JsonSerializer.Serialize(release, Protocol.Json));
    }

    /// <summary>A signed release-health job: a 32-hex nonce that expires within ten minutes.</summary>
    public static void WriteHealthJob(string file)
    {
        var job = new ReleaseHealthJob(Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), DateTimeOffset.UtcNow.AddMinutes(9));
        File.WriteAllText(file, JsonSerializer.Serialize(Sign(JsonSerializer.Serialize(job, Protocol.Json)), Protocol.Json));
    }
}
