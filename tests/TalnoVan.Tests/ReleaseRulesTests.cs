/*
 * Tests the launcher's release rules: verifying signed descriptors, the plain relative path check,
 * downloading against the StandIn server, archive extraction and installed-file integrity. Sample
 * is the base descriptor, and each case varies it with `with`. Downloads and partial files go to
 * the launcher data directory that StandIn points at a temp folder.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using TalnoVan.Launcher;
using TalnoVan.Network;
using TalnoVan.StandIn;

namespace TalnoVan.Tests;

public class ReleaseRulesTests
{
    private static readonly ReleaseDescriptor Sample =
        new("game-live-1.0.0", "game", "live", "1.0.0", DateTimeOffset.UnixEpoch, "a.zip", 1, "00", "game.exe", Protocol.Version);

    [Fact]
    public void ReleaseTrustRefusesChangedAndOversizedReleases()
    {
        // Signed serializes the descriptor with the protocol's JSON options and signs it. Verify
        // must give back an equal descriptor.
        var signed = StandIn.Signed(Sample);
        Assert.Equal(Sample, ReleaseTrust.Verify(signed));
        Assert.Throws<InvalidDataException>(() => ReleaseTrust.Verify(signed with { Payload = signed.Payload.Replace("1.0.0", "1.0.1") }));
        // A valid signature taken from a different descriptor must not verify this payload.
        Assert.Throws<InvalidDataException>(() => ReleaseTrust.Verify(signed with { Signature = StandIn.Signed(Sample with { Version = "2" }).Signature }));
        // A size limit one character below the payload's length must refuse the payload.
        Assert.Throws<InvalidDataException>(() => ReleaseTrust.VerifyPayload(signed, signed.Payload.Length - 1));
    }

    [Fact]
    public void OnlyPlainRelativePathsAreRelative()
    {
        Assert.True(ReleaseTrust.IsRelativePath("bin/game.exe"));
        // Refused here: absolute paths, parent and dot segments, empty segments, backslashes,
        // drive prefixes and the empty string.
        Assert.All(["/etc/passwd", "a/../b", "./a", "a//b", "a\\b", "C:game", ""], path => Assert.False(ReleaseTrust.IsRelativePath(path)));
    }

    [Fact]
    public async Task DownloaderRefusesOtherUrlsAndDeletesAMismatchedArchive()
    {
        using var api = new LauncherApi(StandIn.Server);
        // The launcher release comes from the server's bootstrap answer and is verified before it
        // is used.
        var release = ReleaseTrust.Verify((await api.Bootstrap(default)).Launcher);
        // Two URLs are refused: one on another host and port, and one on the right server but
        // outside ReleaseArchivePath.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            ReleaseDownloader.Download("http://localhost:1" + LauncherProtocol.ReleaseArchivePath + release.Path, api.Server, release, null, default));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            ReleaseDownloader.Download(api.Server + "/elsewhere/" + release.Path, api.Server, release, null, default));

        var url = api.Server + LauncherProtocol.ReleaseArchivePath + release.Path;
        // The first case has a wrong hash and the second a size one byte too large. The partial
        // file is named after the expected hash, so each case checks its own path.
        foreach (var wrong in new[] { release with { Sha256 = new string('0', 64) }, release with { Size = release.Size + 1 } })
        {
            var partial = Path.Combine(Directory.CreateDirectory(Path.Combine(LauncherStorage.DataDirectory, "downloads")).FullName,
                wrong.Sha256 + ".release.zip.partial");
            // The file is deleted first, so the later absence check proves that the failed
            // download removed the file it wrote.
            File.Delete(partial);
            await Assert.ThrowsAsync<InvalidDataException>(() => ReleaseDownloader.Download(url, api.Server, wrong, null, default));
            Assert.False(File.Exists(partial));
        }
    }

    [Fact]
    public async Task ExtractRefusesUnsafeNamesAndLeavesNoDestination()
    {
        // The three archives hold a parent traversal, two names that differ only in case, and the
        // reserved device name CON.
        foreach (var names in new[] { new[] { "../game.exe" }, ["game.exe", "GAME.exe"], ["CON.txt", "game.exe"] })
        {
            var zip = Path.Combine(StandIn.Folder("zip"), "release.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                foreach (var name in names) archive.CreateEntry(name);
            var bytes = File.ReadAllBytes(zip);
            // Size and hash match the archive, so any refusal comes from the entry names alone.
            var release = Sample with { Size = bytes.Length, Sha256 = Convert.ToHexString(SHA256.HashData(bytes)) };
            var destination = Path.Combine(StandIn.Folder("extract"), "game");
            await Assert.ThrowsAsync<InvalidDataException>(() => ReleaseInstaller.Extract(zip, destination, release, default));
            Assert.False(Directory.Exists(destination));
        }
    }

    [Fact]
    public async Task IntegrityFailsOnAChangedOrMissingFileAndAnotherReleasesManifest()
    {
        // Each call builds a fresh folder holding two files and their manifest.
        string Installed()
        {
            var folder = StandIn.Folder("installed");
            File.WriteAllText(Path.Combine(folder, "game.exe"), "game");
            File.WriteAllText(Path.Combine(folder, "level.pck"), "level");
            Publisher.WriteManifest(folder, "game", Sample.Id, Sample.Version);
            return folder;
        }
        // The manifest hash returned by WriteManifest becomes the signed IntegritySha256 that
        // later checks compare against.
        var signed = Sample with { IntegritySha256 = Publisher.WriteManifest(Installed(), "game", Sample.Id, Sample.Version) };
        await FileIntegrity.Verify(Installed(), signed, default);
        var changed = Installed();
        File.WriteAllText(Path.Combine(changed, "level.pck"), "lever");
        var missing = Installed();
        File.Delete(Path.Combine(missing, "level.pck"));
        // Files and manifest edited together keep the release id and version, but not the signed manifest hash.
        var rewritten = Installed();
        File.WriteAllText(Path.Combine(rewritten, "level.pck"), "lever");
        Publisher.WriteManifest(rewritten, "game", Sample.Id, Sample.Version);
        // Four cases must fail: a changed file, a missing file, a release id different from the
        // manifest's, and files rewritten together with their manifest.
        foreach (var (folder, release) in new[] { (changed, signed), (missing, signed), (Installed(), signed with { Id = "game-live-2.0.0" }), (rewritten, signed) })
            await Assert.ThrowsAsync<InstallationIntegrityException>(() => FileIntegrity.Verify(folder, release, default));
    }
}
