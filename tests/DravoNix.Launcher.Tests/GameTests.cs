// Games (install, update, launch, uninstall, offline play), the launcher update and GamePack's rules.
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;

namespace DravoNix.Launcher.Tests;

public class GameTests
{
    /// <summary>
    /// Builds a path inside ember-trail's current install folder; the empty default gives the
    /// folder itself. It is recomputed on each call, so it follows whatever install root is
    /// configured at that moment.
    /// </summary>
    private static string Current(string file = "") => Path.Combine(InstallPaths.CurrentGameDir("ember-trail"), file);

    [AvaloniaFact]
    public async Task Install_then_Play_starts_the_game_with_the_Linux_renderer()
    {
        using var server = new TestEnv.Server();
        TestEnv.Fresh(server.Url);
        // The selected first game is not installed, so the play button offers installation.
        var window = await TestEnv.OpenMain(w => w.Status() == "Ember Trail ещё не установлена.", "catalog");
        var play = window.Find<Button>("PlayButton");
        Assert.Equal("Установить", play.Content);
        play.Press();
        // After installing, both the version and the platform recorded for the game must match.
        await TestEnv.Until(() => window.Status() == "Ember Trail обновлена.", "install");
        Assert.Equal("1.0.0", UpdateClient.ReadInstalledGameVersion("ember-trail"));
        Assert.Equal(InstallPaths.PlatformId(), UpdateClient.ReadInstalledGamePlatform("ember-trail"));
        Assert.Equal("Играть", play.Content);
        // The sample game writes its arguments to logs/args.txt. The default Linux renderer
        // setting turns into gl_compatibility.
        play.Press();
        Assert.Equal("--rendering-method\ngl_compatibility\n", await TestEnv.GameArgs());
        window.Close();
    }

    [AvaloniaFact]
    public async Task Update_replaces_only_the_payload_while_the_runtime_is_unchanged()
    {
        // Installs 1.0.0 with the default 4.3 runtime, then shuts that server down.
        using (var server = new TestEnv.Server())
        {
            TestEnv.Fresh(server.Url);
            await TestEnv.Install(server.Url);
        }
        // This file belongs to no build. It survives only when an update replaces the payload and
        // leaves the rest of the folder alone.
        Directory.CreateDirectory(Current("logs"));
        File.WriteAllText(Current("logs/kept.txt"), "kept with the runtime");
        // The runtime stays at 4.3 and only the version changes. catalogDown removes the manifest
        // during the retried update.
        using (var server = new TestEnv.Server(gameVersion: "1.1.0"))
            await UpdateWithRetryDuringDownload(server, "1.1.0", catalogDown: true);
        // The served .pck text carries the version, so reading it proves the new payload arrived.
        Assert.Equal("GDPC EmberTrail 1.1.0", File.ReadAllText(Current("EmberTrail.pck")));
        Assert.True(File.Exists(Current("logs/kept.txt")));

        // A new engine runtime replaces the whole folder.
        using (var server = new TestEnv.Server(gameVersion: "1.2.0", runtime: "4.4"))
            await UpdateWithRetryDuringDownload(server, "1.2.0", catalogDown: false);
        // With runtime 4.4 the folder is replaced whole, so the stray log file is gone.
        Assert.False(File.Exists(Current("logs/kept.txt")));
    }

    // Updates through the window after a failed try. Retry, still shown, is pressed during the download, with the
    // catalog answering or not, and Play comes back only once the update is in.
    private static async Task UpdateWithRetryDuringDownload(TestEnv.Server server, string version, bool catalogDown)
    {
        // Points the saved config at this server so the new window's start-up refresh sees the
        // newer version.
        ConfigLoader.Current.ManifestUrl = server.Url;
        ConfigLoader.SaveUser(ConfigLoader.Current);
        // The offer names the target version and the currently recorded one, for example 1.1.0
        // against 1.0.0 on the first call.
        var offer = $"Доступна {version}. Сейчас {UpdateClient.ReadInstalledGameVersion("ember-trail")}.";
        var window = await TestEnv.OpenMain(w => w.Status() == offer, "update offer");
        var play = window.Find<Button>("PlayButton");
        Assert.Equal("Обновить", play.Content);
        // Renaming the builds folder makes the download fail, so the first press ends in the error
        // state with Retry shown.
        var builds = Path.Combine(server.Root, "builds");
        Directory.Move(builds, builds + "-off");
        play.Press();
        await TestEnv.Until(() => window.Find<Button>("RetryButton").IsVisible, "failed update");
        // Restoring the builds lets the next attempt succeed. With catalogDown, the manifest is
        // deleted so any catalog request fails while the archives stay reachable.
        Directory.Move(builds + "-off", builds);
        if (catalogDown)
            File.Delete(Path.Combine(server.Root, "manifest.json"));
        // This press starts the second attempt, and Retry is then pressed while it is still
        // running.
        play.Press();
        var playedEarly = false;
        // Flags any moment Play turns enabled while the game is not yet ready at the target
        // version. The |= keeps the flag set once it has fired.
        play.PropertyChanged += (_, e) => playedEarly |= e.Property == Button.IsEnabledProperty && play.IsEnabled
            && !UpdateClient.GameReady("ember-trail", version);
        // Pressing Retry during the download must not enable Play early, whether or not the
        // catalog answers.
        window.Find<Button>("RetryButton").Press();
        await TestEnv.Until(() => window.Status() == "Ember Trail обновлена.", "update");
        Assert.False(playedEarly);
        window.Close();
    }

    [Fact]
    public async Task A_build_whose_checksum_does_not_match_is_not_installed()
    {
        using var server = new TestEnv.Server();
        TestEnv.Fresh(server.Url);
        // Appending bytes to every ember-trail archive changes its SHA-256, so it no longer
        // matches the checksum the server computed at start.
        foreach (var zip in Directory.GetFiles(Path.Combine(server.Root, "builds"), "ember-trail-*"))
            File.AppendAllText(zip, "tampered");
        // The install must throw InvalidDataException and leave neither an install record nor a
        // current folder behind.
        await Assert.ThrowsAsync<InvalidDataException>(() => TestEnv.Install(server.Url));
        Assert.False(UpdateClient.IsInstalled("ember-trail"));
        Assert.False(Directory.Exists(Current()));
    }

    [AvaloniaFact]
    public async Task Another_chosen_platform_asks_for_a_new_download()
    {
        using var server = new TestEnv.Server();
        TestEnv.Fresh(server.Url);
        var manifest = await TestEnv.Install(server.Url);
        // A copy recorded as installed for another of the catalog's platforms than the one now resolved.
        var chosen = InstallPaths.ResolveGamePlatform("ember-trail");
        // Takes the first catalog platform that differs from the resolved one. First throws if the
        // catalog lists no other platform.
        var other = manifest.AllGames().Single(g => g.Id == "ember-trail").Platforms.Keys.First(p => p != chosen);
        var record = Path.Combine(InstallPaths.GameDir("ember-trail"), "installed.json");
        // A plain text replacement in installed.json makes the record name the other platform.
        File.WriteAllText(record, File.ReadAllText(record).Replace(chosen, other));
        var window = await TestEnv.OpenMain(w => w.Status().Contains("нужна повторная загрузка"), "platform message");
        Assert.Equal($"Установлена {InstallPaths.PlatformLabel(other)}. Выбрана {InstallPaths.PlatformLabel(chosen)} — нужна повторная загрузка.",
            window.Status());
        // GameReady is false because the platform differs, even though the version matches.
        Assert.False(UpdateClient.GameReady("ember-trail", "1.0.0"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Offline_an_installed_build_at_the_minimum_version_still_plays()
    {
        using (var server = new TestEnv.Server())
        {
            TestEnv.Fresh(server.Url);
            await TestEnv.Install(server.Url);
        }
        // The newer server is used only to cache a manifest that advertises 1.1.0. Once it is
        // disposed, the window starts offline with that cache.
        using (var newer = new TestEnv.Server(gameVersion: "1.1.0"))
        {
            ConfigLoader.Current.ManifestUrl = newer.Url;
            ConfigLoader.SaveUser(ConfigLoader.Current);
            using var client = new UpdateClient(InstallPaths.PlatformId());
            await client.FetchManifestAsync(newer.Url, CancellationToken.None);
        }
        // A visible Retry means the refresh failed and the cached catalog is in use.
        var window = await TestEnv.OpenMain(w => w.Find<Button>("RetryButton").IsVisible, "offline catalog");
        // Offline, Play launches the installed 1.0.0 even though the cache names 1.1.0.
        window.Find<Button>("PlayButton").Press();
        await TestEnv.Until(() => window.Status().StartsWith("Каталог недоступен, запущена установленная сборка."), "offline play");
        Assert.True(window.Find<Button>("PlayButton").IsEnabled);
        window.Close();

        // Against the installed 1.0.0, a minimum of 0.9 passes, 1.0.1 is above it, and a
        // non-numeric minimum is refused.
        Assert.True(UpdateClient.CanPlayOffline("ember-trail", "0.9"));
        Assert.False(UpdateClient.CanPlayOffline("ember-trail", "1.0.1"));
        Assert.False(UpdateClient.CanPlayOffline("ember-trail", "beta"));
        // Once the executable is removed, even an exactly matching minimum no longer allows
        // offline play.
        File.Delete(UpdateClient.FindGameExecutable(Current())!);
        Assert.False(UpdateClient.CanPlayOffline("ember-trail", "1.0.0"));
    }

    [AvaloniaFact]
    public async Task Uninstall_after_confirmation_keeps_the_game_settings()
    {
        using var server = new TestEnv.Server();
        var config = TestEnv.Fresh(server.Url);
        await TestEnv.Install(server.Url);
        // Saves a per-game renderer so the test can check that it outlives the uninstall.
        ConfigLoader.SetGameLaunchSettings(config, "ember-trail", "forward_plus", "");
        ConfigLoader.SaveUser(config);
        var window = await TestEnv.OpenMain(w => w.Status() == "Ember Trail готова.", "ready game");
        window.Find<Button>("GameSettingsButton").Press();
        var settings = await window.Dialog<GameSettingsWindow>();
        settings.Find<Button>("UninstallButton").Press();
        // The uninstall confirmation is a plain Window owned by the main window; the labelled
        // button confirms it.
        var confirm = await window.Dialog<Window>();
        confirm.ButtonWith("Удалить").Press();
        await TestEnv.Until(() => window.Status() == "Ember Trail удалена.", "uninstall");
        Assert.Equal("Установить", window.Find<Button>("PlayButton").Content);
        // The game folder is gone, while the config still keeps the per-game renderer.
        Assert.False(Directory.Exists(InstallPaths.GameDir("ember-trail")));
        Assert.Equal("forward_plus", ConfigLoader.Load().Games["ember-trail"].RenderingMethod);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Launcher_update_puts_the_new_build_in_place_and_closes()
    {
        // The folder served as the launcher build holds only a marker file containing the new
        // version.
        var launcherDir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(launcherDir, "update-marker.txt"), "2.0.0");
        using var server = new TestEnv.Server(launcherVersion: "2.0.0", launcherDir: launcherDir);
        TestEnv.Fresh(server.Url);
        var window = await TestEnv.OpenMain(w => w.Find<Button>("UpdateLauncherButton").IsVisible, "update button");
        var closed = false;
        // The window closing is the sign that the launcher update has run.
        window.Closed += (_, _) => closed = true;
        window.Find<Button>("UpdateLauncherButton").Press();
        await TestEnv.Until(() => closed, "restart");
        // The test expects the marker next to the running assembly. It is deleted so later tests
        // find no leftover.
        var marker = Path.Combine(AppContext.BaseDirectory, "update-marker.txt");
        Assert.Equal("2.0.0", File.ReadAllText(marker));
        File.Delete(marker);
    }

    [Fact]
    public void GamePack_collects_splits_and_fingerprints_the_shipped_files()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        void Write(string rel, string text = "x")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, rel))!);
            File.WriteAllText(Path.Combine(dir, rel), text);
        }
        // Game files mixed with noise; x.tmp, Thumbs.db and logs/args.txt are expected to be left
        // out by Collect.
        foreach (var rel in new[] { "b.x86_64", "a.pck", "libgodot.so", "data_A/A.dll", "data_A/A.runtimeconfig.json", "data_A/A.deps.json",
                     "data_A/GodotSharp.dll", "data_A/x.tmp", "Thumbs.db", "logs/args.txt" })
            Write(rel);
        // The expected list is sorted by relative path with forward slashes, so uppercase A sorts
        // before G inside data_A.
        var files = GamePack.Collect(dir);
        Assert.Equal(["a.pck", "b.x86_64", "data_A/A.deps.json", "data_A/A.dll", "data_A/A.runtimeconfig.json", "data_A/GodotSharp.dll", "libgodot.so"],
            files.Select(f => f.Relative));

        // The .pck and the game's own data_A/A.* files go to the payload. The executable,
        // GodotSharp.dll and libgodot.so go to the runtime.
        Assert.True(GamePack.TrySplit(files, out var runtime, out var payload));
        Assert.Equal(["a.pck", "data_A/A.deps.json", "data_A/A.dll", "data_A/A.runtimeconfig.json"], payload.Select(f => f.Relative));
        Assert.Equal(["b.x86_64", "data_A/GodotSharp.dll", "libgodot.so"], runtime.Select(f => f.Relative));
        // No .pck: no split. Only payload: the lists are filled but the split fails.
        Assert.False(GamePack.TrySplit(files.Where(f => f.Relative != "a.pck").ToList(), out _, out _));
        Assert.False(GamePack.TrySplit(payload, out var noRuntime, out var onlyPayload));
        Assert.Empty(noRuntime);
        Assert.Equal(4, onlyPayload.Count);

        // The same bytes under another path give another fingerprint.
        Assert.NotEqual(GamePack.FilesSha256(runtime), GamePack.FilesSha256(runtime.Select(f => f with { Relative = "data_B/" + Path.GetFileName(f.Relative) }).ToList()));
        // An empty list fingerprints as the SHA-256 of zero bytes, written in lowercase hex.
        Assert.Equal(Convert.ToHexString(SHA256.HashData([])).ToLowerInvariant(), GamePack.FilesSha256([]));
    }
}
