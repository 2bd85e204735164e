// The catalog (load, Refresh, Retry, offline) and the manifest's parsing and TryGetBuild rules.
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;

namespace DravoNix.Launcher.Tests;

public class CatalogTests
{
    /// <summary>
    /// Counts the entries bound to the games list. A null ItemsSource, or one that is not an
    /// IList&lt;GameEntry&gt;, counts as 0, so a window with no catalog reads 0 instead of
    /// throwing.
    /// </summary>
    private static int Count(MainWindow w) => (w.Find<ListBox>("GamesList").ItemsSource as IList<GameEntry>)?.Count ?? 0;

    [AvaloniaFact]
    public async Task Catalog_comes_from_the_server_then_from_the_cache_with_Retry_when_it_is_down()
    {
        // The first window fetches from a live server. The second part does not call Fresh again,
        // so it reuses the same data folder and sees what the first run left on disk.
        var server = new TestEnv.Server();
        TestEnv.Fresh(server.Url);
        var online = await TestEnv.OpenMain(w => Count(w) == 2 && w.Status().Contains("ещё не установлена"), "catalog");
        online.Close();
        // Disposing the server before the second window opens leaves the saved catalog address
        // unanswered, which drives the offline branch.
        server.Dispose();

        var offline = new MainWindow();
        // The count is taken before Show, so the test expects the constructor alone to fill the
        // list with both games from the cache.
        Assert.Equal(2, Count(offline));
        offline.Show();
        // Retry appears only after the refresh attempt has failed, so waiting for it marks the end
        // of the failed fetch.
        await TestEnv.Until(() => offline.Find<Button>("RetryButton").IsVisible, "Retry");
        Assert.StartsWith("Нет связи с каталогом. Показана сохранённая копия.", offline.Status());
        // The failed fetch must not empty the list that came from the cache.
        Assert.Equal(2, Count(offline));
        offline.Close();
    }

    [AvaloniaFact]
    public async Task Nothing_cached_and_no_server_shows_the_error()
    {
        // With no argument, Fresh points the catalog at port 1 on localhost, and the new data
        // folder holds no cached manifest.
        TestEnv.Fresh();
        var window = await TestEnv.OpenMain(w => w.Find<Button>("RetryButton").IsVisible, "Retry");
        Assert.Equal(0, Count(window));
        // The status must have moved on from the in-progress check message, so an error text has
        // replaced it.
        Assert.NotEqual("Проверка обновлений…", window.Status());
        window.Close();
    }

    [AvaloniaFact]
    public async Task Game_view_shows_the_version_line_description_and_screenshots()
    {
        using var server = new TestEnv.Server();
        TestEnv.Fresh(server.Url);
        // The first game has two screenshots and the dot row gets one child per image. Waiting for
        // two dots therefore waits for its screenshots to reach the view.
        var window = await TestEnv.OpenMain(w => w.Find<Panel>("LogoDots").Children.Count == 2, "two screenshots");
        Assert.Equal("Лаунчер 1.0.0   ·   Ember Trail: не установлена / 1.0.0", window.Find<TextBlock>("VersionsText").Text);
        Assert.StartsWith("Тропа углей", window.Find<TextBlock>("DescriptionText").Text);
        Assert.True(window.Find<Image>("LogoImage").IsVisible);
        // Pressing next moves to the second screenshot, whose dot must then carry the active
        // class.
        window.Find<Button>("LogoNext").Press();
        Assert.Contains("active", window.Find<Panel>("LogoDots").Children[1].Classes);

        // Selecting the second game must replace the description, screenshots and version line.
        // With a single screenshot, the dot row hides while the image stays visible.
        window.Find<ListBox>("GamesList").SelectedIndex = 1;
        await TestEnv.Until(() => window.Find<TextBlock>("DescriptionText").Text!.StartsWith("Портовый городок"), "notes");
        await TestEnv.Until(() => !window.Find<Panel>("LogoDots").IsVisible && window.Find<Image>("LogoImage").IsVisible, "one screenshot");
        Assert.Equal("Лаунчер 1.0.0   ·   Frost Harbor: не установлена / 0.9.0", window.Find<TextBlock>("VersionsText").Text);
        window.Close();
        // A separate client reads the same cache the window's selection filled, so the second
        // game's notes and screenshot stay on disk after the window closes.
        using var client = new UpdateClient("linux-x64");
        Assert.StartsWith("Портовый городок", client.TryReadCachedNotes("frost-harbor"));
        // Only the URL the server actually serves is found in the cache, so one image comes back
        // out of the two requested.
        Assert.Single(client.ReadCachedLogos("frost-harbor", ["http://x/none.png", server.Url.Replace("manifest.json", "frost-1.png")]));
    }

    [AvaloniaFact]
    public async Task Refresh_reports_no_updates_then_a_new_launcher_version()
    {
        // With the game installed and the launcher at the same version, Refresh must report
        // nothing new and keep the launcher update button hidden.
        using (var server = new TestEnv.Server())
        {
            TestEnv.Fresh(server.Url);
            await TestEnv.Install(server.Url);
            var window = await TestEnv.OpenMain(w => w.Status() == "Ember Trail готова." && w.Find<Button>("RefreshButton").IsEnabled, "ready game");
            window.Find<Button>("RefreshButton").Press();
            await TestEnv.Until(() => window.Status() == "Обновлений нет.", "no updates");
            Assert.False(window.Find<Button>("UpdateLauncherButton").IsVisible);
            window.Close();
        }
        // The launcher folder handed to the server holds one marker file whose text is the new
        // version, so the catalog offers a 2.0.0 launcher build.
        var launcherDir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(launcherDir, "marker.txt"), "2.0.0");
        using (var server = new TestEnv.Server(launcherVersion: "2.0.0", launcherDir: launcherDir))
        {
            // Fresh is not called again, so the installed game stays and only the saved catalog
            // address moves to the new server's port.
            ConfigLoader.Current.ManifestUrl = server.Url;
            ConfigLoader.SaveUser(ConfigLoader.Current);
            // The update button already shows after the start-up refresh; a manual Refresh must
            // then word the status as a launcher announcement.
            var window = await TestEnv.OpenMain(w => w.Find<Button>("UpdateLauncherButton").IsVisible && w.Find<Button>("RefreshButton").IsEnabled, "update button");
            window.Find<Button>("RefreshButton").Press();
            await TestEnv.Until(() => window.Status() == "Доступна новая версия лаунчера 2.0.0.", "launcher announcement");
            window.Close();
        }
    }

    [Fact]
    public void Manifest_parsing_skips_games_without_id_and_merges_logos()
    {
        TestEnv.Fresh();
        using var client = new UpdateClient("linux-x64");
        // The manifest is written straight into the data root's cache folder, so parsing is tested
        // without any server.
        var cache = Path.Combine(InstallPaths.DataRoot(), "cache", "manifest.json");
        Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
        File.WriteAllText(cache, """
            { "launcher": { "version": "1.2.0", "builds": { "linux-x64": { "url": "http://x/l.zip", "sha256": "ab" } } },
              "games": [ { "id": "a", "version": "2.0", "logoUrl": "http://x/1.png", "logoUrls": [ " ", "http://x/2.gif", "http://x/1.png" ],
                           "platforms": { "linux-x64": { "url": "http://x/a.zip", "sha256": "cd" } } },
                         { "id": "", "title": "Без id" } ] }
            """);
        var manifest = client.TryLoadCachedManifest()!;
        Assert.Equal("1.2.0", manifest.Launcher.Version);
        // The entry with an empty id is dropped, which leaves one game.
        var game = Assert.Single(manifest.AllGames());
        // With no title given, the display title falls back to the id.
        Assert.Equal("a", game.DisplayTitle);
        // The merge puts logoUrl first, then logoUrls with the blank entry and the repeated 1.png
        // removed, giving 1.png followed by 2.gif.
        Assert.Equal(["http://x/1.png", "http://x/2.gif"], game.AllLogoUrls());
        Assert.Equal("http://x/a.zip", game.Platforms["linux-x64"].Url);

        // Unparsable JSON makes the loader return null instead of throwing.
        File.WriteAllText(cache, "{ broken");
        Assert.Null(client.TryLoadCachedManifest());
    }

    [Fact]
    public void TryGetBuild_matches_platform_ignoring_case_and_needs_url_and_checksum()
    {
        using var client = new UpdateClient("linux-x64");
        // The x64 key is written in mixed case, and the arm64 build has an empty checksum.
        var game = new GameEntry
        {
            Platforms = new()
            {
                ["Linux-X64"] = new BuildInfo { Url = "http://x/a.zip", Sha256 = "ab" },
                ["linux-arm64"] = new BuildInfo { Url = "http://x/b.zip", Sha256 = "" },
            },
        };
        // A linux-x64 lookup finds the Linux-X64 key despite the different case.
        Assert.True(client.TryGetBuild(game, "linux-x64", out var build));
        Assert.Equal("http://x/a.zip", build.Url);
        // An empty Sha256 makes that build count as missing, just like a platform absent from the
        // map.
        Assert.False(client.TryGetBuild(game, "linux-arm64", out _));
        Assert.False(client.TryGetBuild(game, "win-x64", out _));
        // The launcher's build is looked up for the client's own platform.
        Assert.True(client.TryGetBuild(new LauncherEntry { Builds = game.Platforms }, out _));
        // A win-x64 client finds no key for its own platform in the same map.
        using var other = new UpdateClient("win-x64");
        Assert.False(other.TryGetBuild(new LauncherEntry { Builds = game.Platforms }, out _));
    }
}
