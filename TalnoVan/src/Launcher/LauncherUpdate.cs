using System.Diagnostics;
using TalnoVan.Network;

namespace TalnoVan.Launcher;

public static class ReleaseVersion
{
    /// <summary>True when candidate is a higher dotted numeric version; missing parts count as 0.</summary>
    public static bool Newer(string candidate, string current)
    {
        var a = Parts(candidate);
        var b = Parts(current);
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }

    private static long[] Parts(string version) => version.Split('.').Select(long.Parse).ToArray();
}

/// <summary>What the launcher hands the Updater: whom to wait for, what to replace and with what.</summary>
public sealed record UpdateRequest(int ParentPid, string Installation, string Archive, SignedRelease Release);

public static class LauncherUpdateProcess
{
    /// <summary>Starts the Updater from the copied helper folder with the request as its only argument.</summary>
    public static ProcessStartInfo StartInfo(string helperFolder, string requestPath)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(helperFolder, OperatingSystem.IsWindows() ? "Updater.exe" : "Updater"))
        {
            UseShellExecute = true,
            WorkingDirectory = helperFolder
        };
        startInfo.ArgumentList.Add(requestPath);
        return startInfo;
    }

    /// <summary>Leaves the installation if the current directory is inside it, so it can be moved.</summary>
    public static void ReleaseWorkingDirectory(string installation)
    {
        static string Folder(string path) => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (Folder(Environment.CurrentDirectory).StartsWith(Folder(installation), StringComparison.OrdinalIgnoreCase))
            Environment.CurrentDirectory = Path.GetTempPath();
    }

    /// <summary>
    /// Moves a folder, trying again while a file in it is still held (the old launcher exiting)
    /// until the token is cancelled.
    /// </summary>
    public static async Task MoveDirectory(string source, string destination, CancellationToken ct)
    {
        while (true)
        {
            try
            {
                Directory.Move(source, destination);
                return;
            }
            catch (Exception error) when (error is UnauthorizedAccessException or IOException and not DirectoryNotFoundException)
            {
                await Task.Delay(250, ct);
            }
        }
    }
}
