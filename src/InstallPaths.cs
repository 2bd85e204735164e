/*
 * Where the launcher keeps its data and games, and which platform build a game uses. Everything
 * user-chosen comes from ConfigLoader.Current, the config last loaded or saved. Platform ids are
 * "<os>-<arch>" as the catalog keys its builds, e.g. linux-x64.
 */
using System.Runtime.InteropServices;

namespace DravoNix.Launcher;

public static class InstallPaths
{
    private static LauncherConfig Config => ConfigLoader.Current;

    public static string PlatformId()
    {
        var os = OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux";
        return os + "-" + RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
    }

    public static string DataRoot()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "DravoNix", "Launcher");

    /// <summary>The small JSON file that remembers the selected game.</summary>
    public static string StatePath() => Path.Combine(DataRoot(), "state.json");

    public static string DefaultGamesRoot() => Path.Combine(DataRoot(), "games");

    public static bool HasCustomGamesRoot => !string.IsNullOrWhiteSpace(Config.GamesRoot);

    public static string GamesRoot() => HasCustomGamesRoot ? Config.GamesRoot.Trim() : DefaultGamesRoot();

    public static string LinuxRenderer => Config.LinuxRenderer;

    /// <summary>The game's folder under GamesRoot: its install record and the current build.</summary>
    public static string GameDir(string gameId) => Path.Combine(GamesRoot(), gameId);

    /// <summary>The installed build's files; the install record lies beside it, not in it.</summary>
    public static string CurrentGameDir(string gameId) => Path.Combine(GameDir(gameId), "current");

    /// <summary>The renderer chosen for this game; "" means the build's own.</summary>
    public static string GameRenderer(string gameId)
        => Config.Games.TryGetValue(gameId, out var s) ? s.RenderingMethod ?? "" : "";

    /// <summary>The game's chosen platform while this machine can run it, else this machine's.</summary>
    public static string ResolveGamePlatform(string gameId)
    {
        var chosen = Config.Games.TryGetValue(gameId, out var s) ? s.Platform?.Trim() : null;
        return CompatibleGamePlatforms().FirstOrDefault(p => p.Equals(chosen, StringComparison.OrdinalIgnoreCase)) ?? PlatformId();
    }

    public static bool HasArchitectureChoice => CompatibleGamePlatforms().Count > 1;

    /// <summary>
    /// Builds this machine runs, its own first: 64-bit x86 also runs 32-bit builds, and Windows
    /// and macOS on ARM run x64 builds through emulation.
    /// </summary>
    public static IReadOnlyList<string> CompatibleGamePlatforms()
    {
        var own = PlatformId();
        return own switch
        {
            "win-x64" => [own, "win-x86"],
            "linux-x64" => [own, "linux-x86"],
            "win-arm64" => [own, "win-x64", "win-x86"],
            "osx-arm64" => [own, "osx-x64"],
            _ => [own],
        };
    }

    /// <summary>A readable name, e.g. "Linux x64" for linux-x64.</summary>
    public static string PlatformLabel(string platformId)
    {
        var dash = platformId.IndexOf('-');
        if (dash < 0)
            return platformId;
        var os = platformId[..dash].ToLowerInvariant() switch
        {
            "win" => "Windows",
            "linux" => "Linux",
            "osx" => "macOS",
            var other => other,
        };
        return os + " " + platformId[(dash + 1)..];
    }
}
