/*
 * Downloads a release archive into a resumable partial file under the launcher data directory,
 * then checks its size and SHA-256 against the release descriptor before returning the path.
 * Extraction validates the archive again and screens every entry name and declared size before
 * writing anything. It then unpacks into a new directory, which is deleted if any later step
 * fails. A separate helper picks the per-release install directory under a chosen root and refuses
 * unsafe roots.
 */
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using TalnoVan.Network;

namespace TalnoVan.Launcher;

public static class ReleaseDownloader
{
    /// <summary>
    /// Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode. The infinite
    /// client timeout is replaced in each call by a linked 30-minute token.
    /// </summary>
    static readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };

    public static async Task<string> Download(string url, string server, ReleaseDescriptor release, IProgress<double>? progress, CancellationToken ct)
    {
        var archiveUri = new Uri(url);
        var endpoint = new Uri(server);
        // The URL must match the server's scheme and authority, and its path must equal the
        // archive prefix plus the release path. A URL that points anywhere else is refused before
        // any request is sent.
        if (archiveUri.Scheme != endpoint.Scheme || archiveUri.Authority != endpoint.Authority || archiveUri.AbsolutePath != LauncherProtocol.ReleaseArchivePath + release.Path)
            throw new InvalidDataException("同じ公開元で署名された別の release.zip が指定されました");

        var directory = Path.Combine(LauncherStorage.DataDirectory, "downloads");
        Directory.CreateDirectory(directory);
        // The partial file is named after the expected hash, so a resume only continues bytes
        // meant for that archive. A file longer than Size cannot be a prefix of it, so it is
        // discarded. For example, with 40 MiB of a 100 MiB archive on disk, the request asks for
        // Range bytes=41943040- onward.
        var partial = Path.Combine(directory, release.Sha256 + ".release.zip.partial");
        var existing = File.Exists(partial) ? new FileInfo(partial).Length : 0L;
        if (existing > release.Size) { File.Delete(partial); existing = 0; }
        // If the file already holds exactly Size bytes, no request is made and the code goes
        // straight to hash validation.
        if (existing != release.Size)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, archiveUri);
            if (existing > 0) request.Headers.Range = new RangeHeaderValue(existing, null);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromMinutes(30));
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            response.EnsureSuccessStatusCode();
            // A 206 reply must start at the requested offset and report Size as the total length.
            // Any other success status means the whole body was sent, so writing restarts with
            // FileMode.Create.
            if (response.StatusCode == HttpStatusCode.PartialContent)
            {
                var range = response.Content.Headers.ContentRange;
                if (range?.From != existing || range.Length != release.Size) throw new InvalidDataException("再開用の Range レスポンスが不正です");
            }
            else existing = 0;

            await using (var output = new FileStream(partial, existing > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true))
            using (var stream = await response.Content.ReadAsStreamAsync(timeout.Token))
            {
                var buffer = new byte[128 * 1024];
                var total = existing;
                var lastReport = 0L;
                while (true)
                {
                    var read = await stream.ReadAsync(buffer, timeout.Token);
                    if (read == 0) break;
                    total += read;
                    // This check runs before the write, so an oversized body never grows the file
                    // past Size.
                    if (total > release.Size) throw new InvalidDataException("release.zip がマニフェストのサイズを超えています");
                    await output.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
                    var ticks = Environment.TickCount64;
                    // Progress is throttled to one report per 100 ms of TickCount64. Because
                    // lastReport starts at 0, the first chunk always reports.
                    if (ticks >= lastReport) { progress?.Report((double)total / release.Size); lastReport = ticks + 100; }
                }
            }
        }
        // Only a failed size or hash check deletes the partial file, so the next call starts over.
        // Cancellation and I/O errors leave it in place to resume later.
        try { await ReleaseInstaller.ValidateArchive(partial, release, ct); }
        catch (InvalidDataException) { File.Delete(partial); throw; }
        progress?.Report(1);
        return partial;
    }
}

public static class ReleaseInstaller
{
    public static async Task ValidateArchive(string zip, ReleaseDescriptor release, CancellationToken ct)
    {
        using var input = File.OpenRead(zip);
        // Checking the size first avoids hashing a file that cannot match.
        if (input.Length != release.Size) throw new InvalidDataException("release.zip のサイズが不正です");
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(input, ct));
        if (!hash.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("release.zip のハッシュが一致しません");
    }

    public static async Task Extract(string zip, string destination, ReleaseDescriptor release, CancellationToken ct)
    {
        await ValidateArchive(zip, release, ct);
        // An existing directory for the same generation is never overwritten or merged into.
        if (Directory.Exists(destination)) throw new IOException("同じ世代の配置先が既に存在します");
        using var archive = ZipFile.OpenRead(zip);
        long total = 0;
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (archive.Entries.Count is > 30_000 or 0) throw new InvalidDataException("zip 内のファイル数が不正です");
        foreach (var entry in archive.Entries)
        {
            var name = entry.FullName.TrimEnd('/');
            // Each name must pass ReleaseTrust.IsRelativePath and must not be a symlink (Unix mode
            // 0xA000 in the high 16 bits). It must also be unique ignoring case and contain no
            // segment reserved on Windows.
            if (!ReleaseTrust.IsRelativePath(name) || (entry.ExternalAttributes >> 16 & 0xf000) == 0xa000 || !names.Add(name) ||
                name.Split('/').Any(IsReservedSegment))
                throw new InvalidDataException("zip 内のパスが不正です");
            // 圧縮サイズは偽造できるため、宣言サイズの合計で書き込み量を上限する
            total = checked(total + entry.Length);
            // The limits are 8 GiB in total and 4 GiB per entry. The checked addition throws
            // OverflowException rather than wrapping around.
            if (total > 8_589_934_592L || entry.Length > 4_294_967_296L) throw new InvalidDataException("zip の展開後サイズが上限を超えています");
        }
        Directory.CreateDirectory(destination);
        // Any failure here, including cancellation, deletes the partly extracted tree before the
        // exception is rethrown.
        try
        {
            foreach (var entry in archive.Entries)
            {
                ct.ThrowIfCancellationRequested();
                var target = Path.Combine(destination, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
                // Names ending in '/' are directory entries and carry no data.
                if (entry.FullName.EndsWith('/')) { Directory.CreateDirectory(target); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // CreateNew makes a write to an already existing path fail rather than overwrite
                // it.
                await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, true);
                using var input = entry.Open();
                await input.CopyToAsync(output, 128 * 1024, ct);
            }
            // The executable named by the descriptor must exist. The optional integrity check then
            // verifies the extracted tree.
            if (!File.Exists(Path.Combine(destination, release.Executable.Replace('/', Path.DirectorySeparatorChar)))) throw new InvalidDataException("release は size 0 の実行ファイルを認めません");
            if (!string.IsNullOrEmpty(release.IntegritySha256)) await FileIntegrity.Verify(destination, release, ct);
        }
        catch { Directory.Delete(destination, true); throw; }
    }

    static bool IsReservedSegment(string segment)
    {
        // Only the part before the first dot is compared. For example, "com1.txt" becomes "COM1"
        // and is reserved, while "COMX" is not.
        if (segment.EndsWith('.') || segment.EndsWith(' ')) return true;
        var n = segment.Split('.')[0].ToUpperInvariant();
        if (n is "CON" or "PRN" or "AUX" or "NUL" or "NUL$") return true;
        if (n.Length == 4 && (n.StartsWith("COM") || n.StartsWith("LPT"))) return n[3] is >= '0' and <= '9';
        return false;
    }

    public static string GameVersionDirectory(string root, ReleaseDescriptor release)
    {
        // The root is made absolute first, so relative or ".." forms cannot slip past the checks
        // for a drive root or the Windows folder.
        root = Path.GetFullPath(root); if (root == Path.GetPathRoot(root) || root.Equals(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase)) throw new IOException("保存先に使用できないディレクトリです");
        // Only the root and root/TalnoVan are tested for reparse points. The result is
        // root/TalnoVan/<release Id>.
        var game = Path.Combine(root, "TalnoVan"); foreach (var path in new[] { root, game })
            if (Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("保存先に再解析ポイントは使用できません");
        return Path.Combine(game, release.Id);
    }
}
