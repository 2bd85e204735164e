/*
 * Reads and writes LauncherConfig. Load starts from launcher.defaults.json beside the program and
 * lays the user's config.json from InstallPaths.DataRoot() over it, top-level property by
 * property; a missing or broken user file leaves the defaults. The config last loaded or saved is
 * the one InstallPaths reports from, so edits to that object show at once.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DravoNix.Launcher;

public static class ConfigLoader
{
    public const string DefaultsFileName = "launcher.defaults.json";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>The config InstallPaths reads; replaced by Load and SaveUser.</summary>
    internal static LauncherConfig Current { get; private set; } = new();

    public static string UserConfigPath() => Path.Combine(InstallPaths.DataRoot(), "config.json");

    public static LauncherConfig Load()
    {
        var defaults = ReadObject(Path.Combine(AppContext.BaseDirectory, DefaultsFileName)) ?? new JsonObject();
        var config = Parse(defaults) ?? new LauncherConfig();
        var user = ReadObject(UserConfigPath());
        if (user is not null)
        {
            var merged = (JsonObject)defaults.DeepClone();
            foreach (var (name, value) in user)
                merged[name] = value?.DeepClone();
            // A user file of the wrong shape counts as broken, and the defaults stay.
            config = Parse(merged) ?? config;
        }
        Current = config;
        return config;
    }

    public static void SaveUser(LauncherConfig config)
    {
        Current = config;
        Directory.CreateDirectory(InstallPaths.DataRoot());
        File.WriteAllText(UserConfigPath(), JsonSerializer.Serialize(config, Json));
    }

    public static void SetGameLaunchSettings(LauncherConfig config, string gameId, string renderingMethod, string platform)
    {
        config.Games[gameId] = new GameLaunchSettings { RenderingMethod = renderingMethod, Platform = platform };
    }

    private static LauncherConfig? Parse(JsonObject json)
    {
        try
        {
            var config = json.Deserialize<LauncherConfig>(Json);
            // Game ids match ignoring case, as the catalog list does.
            config?.Games = new(config.Games ?? [], StringComparer.OrdinalIgnoreCase);
            return config;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            return null;
        }
    }

    // Null for a missing or unreadable file, or one whose top level is not a JSON object.
    private static JsonObject? ReadObject(string path)
    {
        try
        {
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
