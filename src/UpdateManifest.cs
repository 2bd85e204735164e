/*
 * The catalog manifest as the publisher's server sends it (JSON, camelCase names):
 *
 *   { "launcher": { "version": "1.0.0", "builds": { "linux-x64": { "url": …, "sha256": … } } },
 *     "games": [ { "id", "title", "version", "description"?, "notesUrl"?, "minVersion"?,
 *                  "logoUrl"?, "logoUrls"?: [ … ], "platforms": { "<platform id>": { "url", "sha256" } } } ] }
 *
 * Builds are zips; sha256 is the lowercase or uppercase hex digest of the whole zip.
 */
namespace DravoNix.Launcher;

public sealed class UpdateManifest
{
    public LauncherEntry Launcher { get; set; } = new();
    public List<GameEntry> Games { get; set; } = [];

    /// <summary>The listed games, skipping entries without an id.</summary>
    public IReadOnlyList<GameEntry> AllGames()
        => Games.Where(g => g is not null && !string.IsNullOrWhiteSpace(g.Id)).ToList();
}

public sealed class LauncherEntry
{
    public string Version { get; set; } = "";
    public Dictionary<string, BuildInfo> Builds { get; set; } = [];
}

public sealed class GameEntry
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Version { get; set; } = "";
    public string? Description { get; set; }
    public string? NotesUrl { get; set; }
    public string? MinVersion { get; set; }
    public string? LogoUrl { get; set; }
    public List<string> LogoUrls { get; set; } = [];
    public Dictionary<string, BuildInfo> Platforms { get; set; } = [];

    public string DisplayTitle => string.IsNullOrWhiteSpace(Title) ? Id : Title.Trim();

    /// <summary>The main logo first, then the other screenshots, without blanks or repeats.</summary>
    public IReadOnlyList<string> AllLogoUrls()
        => new[] { LogoUrl }.Concat(LogoUrls)
            .Where(u => !string.IsNullOrWhiteSpace(u))
            .Select(u => u!.Trim())
            .Distinct()
            .ToList();
}

public sealed class BuildInfo
{
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
}

/// <summary>A file of an exported game: its full path and its path under the export root.</summary>
public sealed record PackFile(string Absolute, string Relative);
