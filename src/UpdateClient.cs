/*
 * Talks to the catalog server and keeps what it fetched under InstallPaths.DataRoot()/cache: the
 * manifest, each game's notes, and each screenshot by game and URL, so the next start shows them
 * offline. It also installs game builds and the launcher itself. A game lives in
 * GamesRoot/<id>/: the build's files in current/, and installed.json beside that folder recording
 * the version and platform. Every download is checked against the manifest's SHA-256 before use.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DravoNix.Launcher;

public sealed class UpdateClient : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(30) };
    private readonly string _platform;

    public UpdateClient(string platform)
    {
        _platform = platform;
    }

    private static string CacheDir => Path.Combine(InstallPaths.DataRoot(), "cache");
    private static string ManifestCachePath => Path.Combine(CacheDir, "manifest.json");

    public UpdateManifest? TryLoadCachedManifest()
    {
        try
        {
            return File.Exists(ManifestCachePath) ? Parse(File.ReadAllText(ManifestCachePath)) : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or InvalidDataException)
        {
            return null;
        }
    }

    public async Task<UpdateManifest> FetchManifestAsync(string url, CancellationToken ct)
    {
        var text = await _http.GetStringAsync(url, ct);
        // Parsed before caching, so a broken answer never replaces a good cached copy.
        var manifest = Parse(text);
        WriteCache(ManifestCachePath, Encoding.UTF8.GetBytes(text));
        return manifest;
    }

    public bool TryGetBuild(LauncherEntry launcher, out BuildInfo build) => TryFind(launcher.Builds, _platform, out build);

    public bool TryGetBuild(GameEntry game, string platform, out BuildInfo build) => TryFind(game.Platforms, platform, out build);

    public string? TryReadCachedNotes(string gameId)
    {
        var path = NotesCachePath(gameId);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    public async Task<string> FetchNotesAsync(string gameId, string url, CancellationToken ct)
    {
        var text = await _http.GetStringAsync(url, ct);
        WriteCache(NotesCachePath(gameId), Encoding.UTF8.GetBytes(text));
        return text;
    }

    /// <summary>The cached screenshots of these URLs, in their order; uncached ones are left out.</summary>
    public IReadOnlyList<byte[]> ReadCachedLogos(string gameId, IReadOnlyList<string> urls)
        => urls.Select(u => LogoCachePath(gameId, u)).Where(File.Exists).Select(File.ReadAllBytes).ToList();

    public async Task<IReadOnlyList<byte[]>> FetchLogosAsync(string gameId, IReadOnlyList<string> urls, CancellationToken ct)
    {
        var slides = new List<byte[]>();
        foreach (var url in urls)
        {
            var bytes = await _http.GetByteArrayAsync(url, ct);
            WriteCache(LogoCachePath(gameId, url), bytes);
            slides.Add(bytes);
        }
        return slides;
    }

    public async Task InstallGameAsync(GameEntry game, IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        var platform = InstallPaths.ResolveGamePlatform(game.Id);
        if (!TryGetBuild(game, platform, out var build))
            throw new InvalidOperationException("Нет сборки для " + platform + ".");
        var gameDir = InstallPaths.GameDir(game.Id);
        var staging = Path.Combine(gameDir, "staging");
        var zip = Path.Combine(gameDir, "download.zip");
        var current = InstallPaths.CurrentGameDir(game.Id);
        try
        {
            await DownloadVerifiedAsync(build, zip, progress, ct);
            // Off the UI thread, so the window stays responsive and every progress report is
            // queued before the caller resumes.
            await Task.Run(() =>
            {
                DeleteDirectory(staging);
                ZipFile.ExtractToDirectory(zip, staging);
                var files = GamePack.Collect(staging);
                var installed = GamePack.Collect(current);
                void Hashing(long done, long total) => progress.Report(new UpdateProgress
                {
                    Fraction = total > 0 ? (double)done / total : null,
                    Status = "Проверка файлов…",
                });
                // The engine runtime is kept when it is byte-for-byte the installed one; then only
                // this game's own files change.
                if (GamePack.TrySplit(files, out var runtime, out var payload)
                    && GamePack.TrySplit(installed, out var installedRuntime, out var installedPayload)
                    && GamePack.FilesSha256(runtime, Hashing, ct) == GamePack.FilesSha256(installedRuntime, Hashing, ct))
                {
                    foreach (var f in installedPayload)
                        File.Delete(f.Absolute);
                    CopyFiles(payload, current, progress, ct);
                }
                else
                {
                    DeleteDirectory(current);
                    CopyFiles(files, current, progress, ct);
                }
            }, ct);
            File.WriteAllText(InstallRecordPath(game.Id), JsonSerializer.Serialize(new InstallRecord(game.Version, platform), Json));
        }
        finally
        {
            DeleteDirectory(staging);
            File.Delete(zip);
        }
    }

    public static bool IsInstalled(string gameId) => ReadInstallRecord(gameId) is not null;

    /// <summary>Installed for this version and for the platform now resolved, with an executable present.</summary>
    public static bool GameReady(string gameId, string version)
        => ReadInstallRecord(gameId) is { } record
           && string.Equals(record.Version, version, StringComparison.Ordinal)
           && string.Equals(record.Platform, InstallPaths.ResolveGamePlatform(gameId), StringComparison.OrdinalIgnoreCase)
           && FindGameExecutable(InstallPaths.CurrentGameDir(gameId)) is not null;

    public static string? ReadInstalledGameVersion(string gameId) => ReadInstallRecord(gameId)?.Version;

    public static string? ReadInstalledGamePlatform(string gameId) => ReadInstallRecord(gameId)?.Platform;

    /// <summary>
    /// The game's executable at the top of its folder: on Windows an .exe other than Godot's
    /// console wrapper, elsewhere a file with Godot's Linux export suffix.
    /// </summary>
    public static string? FindGameExecutable(string dir)
    {
        if (!Directory.Exists(dir))
            return null;
        string[] suffixes = OperatingSystem.IsWindows() ? [".exe"] : [".x86_64", ".x86_32", ".arm64", ".arm32"];
        return Directory.GetFiles(dir)
            .Order(StringComparer.Ordinal)
            .FirstOrDefault(f => suffixes.Any(s => f.EndsWith(s, StringComparison.OrdinalIgnoreCase))
                                 && !f.EndsWith(".console.exe", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>True when the installed version is at least minVersion and can be started.</summary>
    public static bool CanPlayOffline(string gameId, string minVersion)
        => Version.TryParse(ReadInstalledGameVersion(gameId), out var installed)
           && Version.TryParse(minVersion, out var min)
           && installed >= min
           && FindGameExecutable(InstallPaths.CurrentGameDir(gameId)) is not null;

    /// <summary>Removes the build and its record. Saves live in the game's user folder and settings in the launcher config, so both stay.</summary>
    public static void UninstallGame(string gameId) => DeleteDirectory(InstallPaths.GameDir(gameId));

    public static async Task LaunchGameAsync(string gameId)
    {
        var dir = InstallPaths.CurrentGameDir(gameId);
        var exe = FindGameExecutable(dir) ?? throw new InvalidOperationException("Игра не установлена.");
        var renderer = InstallPaths.GameRenderer(gameId);
        if (renderer.Length == 0 && OperatingSystem.IsLinux())
            renderer = InstallPaths.LinuxRenderer;
        var start = new ProcessStartInfo(exe) { WorkingDirectory = dir, UseShellExecute = false };
        // Godot's command-line option for the renderer.
        if (!string.IsNullOrWhiteSpace(renderer))
        {
            start.ArgumentList.Add("--rendering-method");
            start.ArgumentList.Add(renderer);
        }
        await Task.Run(() => Process.Start(start)?.Dispose());
    }

    /// <summary>
    /// Puts the catalog's launcher build for this platform over the running launcher's folder and
    /// starts it. A file in use is moved aside to .old first, which every OS allows for a running
    /// program.
    /// </summary>
    public async Task InstallLauncherAsync(LauncherEntry launcher, IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        if (!TryGetBuild(launcher, out var build))
            throw new InvalidOperationException("Нет сборки лаунчера для " + _platform + ".");
        // Read before the running executable is moved aside, which would rename it here.
        var executable = Environment.ProcessPath!;
        var work = Path.Combine(InstallPaths.DataRoot(), "launcher-update");
        var zip = Path.Combine(work, "launcher.zip");
        var staging = Path.Combine(work, "files");
        DeleteDirectory(work);
        try
        {
            await DownloadVerifiedAsync(build, zip, progress, ct);
            ZipFile.ExtractToDirectory(zip, staging);
            var target = AppContext.BaseDirectory;
            foreach (var file in Directory.GetFiles(staging, "*", SearchOption.AllDirectories))
            {
                var dest = Path.Combine(target, Path.GetRelativePath(staging, file));
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                if (File.Exists(dest))
                    File.Move(dest, dest + ".old", overwrite: true);
                File.Move(file, dest);
            }
        }
        finally
        {
            DeleteDirectory(work);
        }
        // The new launcher must find the single-instance mutex free.
        SingleInstance.Release();
        Process.Start(new ProcessStartInfo(executable) { UseShellExecute = false })?.Dispose();
    }

    public void Dispose() => _http.Dispose();

    private sealed record InstallRecord(string Version, string Platform);

    private static string InstallRecordPath(string gameId) => Path.Combine(InstallPaths.GameDir(gameId), "installed.json");

    private static InstallRecord? ReadInstallRecord(string gameId)
    {
        try
        {
            var path = InstallRecordPath(gameId);
            return File.Exists(path) ? JsonSerializer.Deserialize<InstallRecord>(File.ReadAllText(path), Json) : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return null;
        }
    }

    private static UpdateManifest Parse(string json)
        => JsonSerializer.Deserialize<UpdateManifest>(json, Json) ?? throw new InvalidDataException("Пустой манифест каталога.");

    // Platform ids match ignoring case; a build needs both its URL and its checksum.
    private static bool TryFind(Dictionary<string, BuildInfo>? builds, string platform, out BuildInfo build)
    {
        build = builds?.FirstOrDefault(b => b.Key.Equals(platform, StringComparison.OrdinalIgnoreCase)).Value!;
        return build is not null && !string.IsNullOrWhiteSpace(build.Url) && !string.IsNullOrWhiteSpace(build.Sha256);
    }

    private async Task DownloadVerifiedAsync(BuildInfo build, string path, IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var response = await _http.GetAsync(build.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var source = await response.Content.ReadAsStreamAsync(ct))
        await using (var target = File.Create(path))
        {
            var buffer = new byte[1 << 16];
            long done = 0;
            int n;
            while ((n = await source.ReadAsync(buffer, ct)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, n), ct);
                hash.AppendData(buffer, 0, n);
                done += n;
                progress.Report(new UpdateProgress
                {
                    Fraction = total > 0 ? (double)done / total : null,
                    Status = $"Загрузка… {done / (1024.0 * 1024.0):0.0} МБ",
                });
            }
        }
        if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(build.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new InvalidDataException("Контрольная сумма загрузки не совпадает.");
        }
    }

    private static void CopyFiles(IReadOnlyList<PackFile> files, string targetDir, IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        for (var i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var dest = Path.Combine(targetDir, files[i].Relative);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(files[i].Absolute, dest, overwrite: true);
            progress.Report(new UpdateProgress { Fraction = (i + 1.0) / files.Count, Status = "Копирование файлов…" });
        }
    }

    private static string NotesCachePath(string gameId) => Path.Combine(CacheDir, "notes", gameId + ".txt");

    // One file per game and URL, named by the URL's hash.
    private static string LogoCachePath(string gameId, string url)
        => Path.Combine(CacheDir, "logos", gameId, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)))[..16].ToLowerInvariant());

    private static void WriteCache(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }

    private static void DeleteDirectory(string dir)
    {
        if (Directory.Exists(dir))
            Directory.Delete(dir, recursive: true);
    }
}
