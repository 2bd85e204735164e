/*
 * The launcher's settings as stored in JSON: the games folder (empty for the default), the Linux
 * renderer, the catalog address, and per game the chosen rendering method and platform.
 */
namespace DravoNix.Launcher;

public sealed class LauncherConfig
{
    public string GamesRoot { get; set; } = "";
    public string LinuxRenderer { get; set; } = "gl_compatibility";
    public string ManifestUrl { get; set; } = "";
    // Keyed by game id. An empty rendering method means the build's own renderer, an empty
    // platform means this machine's.
    public Dictionary<string, GameLaunchSettings> Games { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class GameLaunchSettings
{
    public string RenderingMethod { get; set; } = "";
    public string Platform { get; set; } = "";
}
