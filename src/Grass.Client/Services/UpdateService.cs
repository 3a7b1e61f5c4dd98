using System.IO.Compression;

namespace Grass.Client.Services;

/// <summary>
/// Keeps the app in a per-user programs folder, one subfolder a version, and brings in newer
/// versions from the server as zips.
/// </summary>
public class UpdateService
{
    public const string ExeName = "Grass.exe";
    private readonly ApiClient _api;
    private readonly string _currentVersion;
    private readonly Action<string> _log;

    public UpdateService(ApiClient api, string currentVersion, Action<string> log)
    {
        _api = api;
        _currentVersion = currentVersion;
        _log = log;
    }

    /// <summary>&lt;local app data&gt;/Programs/Grass, where each version has its folder.</summary>
    public static string InstallRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Grass");

    private static string RunningDir => Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory));

    /// <summary>
    /// Copies the running app into InstallRoot/&lt;version&gt; and returns the copy's exe to start
    /// instead; null when already running from there.
    /// </summary>
    public static string? InstallSelf(string currentVersion, Action<string> log)
    {
        var target = Path.Combine(InstallRoot, currentVersion);
        if (string.Equals(RunningDir, Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            return null;

        log($"[Update] Installing {currentVersion} to {target}");
        foreach (var file in Directory.EnumerateFiles(RunningDir, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(target, Path.GetRelativePath(RunningDir, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy, overwrite: true);
        }
        return Path.Combine(target, ExeName);
    }

    /// <summary>Removes every version folder but the one running.</summary>
    public void CleanupOldVersions()
    {
        if (!Directory.Exists(InstallRoot)) return;
        foreach (var dir in Directory.GetDirectories(InstallRoot))
        {
            if (string.Equals(Path.GetFullPath(dir), RunningDir, StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                Directory.Delete(dir, recursive: true);
                _log($"[Update] Removed old version {Path.GetFileName(dir)}");
            }
            catch (Exception ex) { _log($"[Update] Could not remove {dir}: {ex.Message}"); }
        }
    }

    /// <summary>
    /// Downloads and unpacks a newer version beside this one and returns its exe; null when there
    /// is none or the check fails.
    /// </summary>
    public async Task<string?> CheckAndApplyAsync()
    {
        try
        {
            var check = await _api.CheckForUpdateAsync(_currentVersion);
            if (!check.Success || check.Data is not { UpdateAvailable: true, LatestVersion: { } version })
                return null;

            _log($"[Update] Version {version} available, downloading");
            var target = Path.Combine(InstallRoot, version);
            var zipPath = Path.Combine(Path.GetTempPath(), $"grass-{version}-{Guid.NewGuid():N}.zip");
            await using (var download = await _api.DownloadUpdateAsync(version))
            await using (var file = File.Create(zipPath))
                await download.CopyToAsync(file);
            ZipFile.ExtractToDirectory(zipPath, target, overwriteFiles: true);
            File.Delete(zipPath);
            return Path.Combine(target, ExeName);
        }
        catch (Exception ex)
        {
            _log($"[Update] Update failed: {ex.Message}");
            return null;
        }
    }
}
