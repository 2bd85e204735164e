// Settings, game settings, the remembered selection, the config overlay and the platform rules.
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;

namespace DravoNix.Launcher.Tests;

public class SettingsTests
{
    [AvaloniaFact]
    public async Task Settings_saves_a_folder_and_renderer_that_a_new_start_shows_again()
    {
        // No server is started; the main window only hosts the settings dialog.
        TestEnv.Fresh();
        var window = await TestEnv.OpenMain(w => w.Find<Button>("RetryButton").IsVisible, "start without catalog");
        window.ButtonWith("Настройки").Press();
        var dialog = await window.Dialog<SettingsWindow>();
        var file = Path.Combine(InstallPaths.DataRoot(), "config.json");
        // A folder path beneath the config.json file cannot be created. Saving is therefore
        // refused with a hint, and the dialog stays open.
        dialog.Find<TextBox>("GamesRootBox").Text = Path.Combine(file, "games");
        dialog.ButtonWith("Сохранить").Press();
        Assert.StartsWith("Не удалось использовать папку", dialog.Find<TextBlock>("DefaultHint").Text);
        Assert.True(dialog.IsVisible);

        var folder = Path.Combine(InstallPaths.DataRoot(), "my games");
        dialog.Find<TextBox>("GamesRootBox").Text = folder;
        // The renderer index chosen here must still be selected when the dialog is reopened.
        dialog.Find<ComboBox>("LinuxRendererBox").SelectedIndex = 1;
        dialog.ButtonWith("Сохранить").Press();
        // The status repeats the saved install folder, and that folder must now exist.
        await TestEnv.Until(() => window.Status() == "Папка установки: " + folder, "saved settings");
        Assert.True(Directory.Exists(folder));
        window.Close();

        // Reloading makes InstallPaths use the saved root, so the current game folder becomes
        // root, game id, current.
        ConfigLoader.Load();
        Assert.Equal(Path.Combine(folder, "ember-trail", "current"), InstallPaths.CurrentGameDir("ember-trail"));
        // A fresh dialog with no owner must show the saved values.
        var again = new SettingsWindow();
        again.Show();
        Assert.Equal(folder, again.Find<TextBox>("GamesRootBox").Text);
        Assert.Equal(1, again.Find<ComboBox>("LinuxRendererBox").SelectedIndex);
        again.ButtonWith("По умолчанию").Press();
        again.ButtonWith("Сохранить").Press();
        // After the defaults button and a save, the folder is an empty string and the renderer
        // reads forward_plus.
        Assert.Equal("", again.GamesRoot);
        Assert.Equal("forward_plus", again.LinuxRenderer);
    }

    [AvaloniaFact]
    public async Task Game_settings_save_a_renderer_that_the_next_launch_uses()
    {
        using var server = new TestEnv.Server();
        TestEnv.Fresh(server.Url);
        await TestEnv.Install(server.Url);
        var window = await TestEnv.OpenMain(w => w.Status() == "Ember Trail готова.", "ready game");
        window.Find<Button>("GameSettingsButton").Press();
        var dialog = await window.Dialog<GameSettingsWindow>();
        Assert.True(dialog.Find<ComboBox>("ArchitectureBox").IsVisible);
        dialog.Find<ComboBox>("RendererBox").SelectedIndex = 2;
        dialog.ButtonWith("Сохранить").Press();
        await TestEnv.Until(() => window.Status() == "Для этой игры: Linux x64, Forward+.", "summary");
        window.Find<Button>("PlayButton").Press();
        Assert.Equal("--rendering-method\nforward_plus\n", await TestEnv.GameArgs());
        Assert.Equal("forward_plus", ConfigLoader.Load().Games["ember-trail"].RenderingMethod);
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_selected_game_is_restored_at_the_next_start()
    {
        using var server = new TestEnv.Server();
        TestEnv.Fresh(server.Url);
        var window = await TestEnv.OpenMain(w => w.Status() == "Ember Trail ещё не установлена.", "catalog");
        // The selection is remembered, so a new MainWindow must select frost-harbor in its
        // constructor, before it is shown.
        window.Find<ListBox>("GamesList").SelectedIndex = 1;
        await TestEnv.Until(() => window.Status() == "Frost Harbor ещё не установлена.", "selection");
        window.Close();

        var next = new MainWindow();
        Assert.Equal("frost-harbor", (next.Find<ListBox>("GamesList").SelectedItem as GameEntry)?.Id);
        next.Close();
    }

    [Fact]
    public void User_config_overlays_the_shipped_defaults_and_a_broken_one_is_ignored()
    {
        TestEnv.Fresh();
        // Only two keys are set. The game key is in mixed case and must come back under the
        // lowercase id.
        File.WriteAllText(ConfigLoader.UserConfigPath(), """{ "linuxRenderer": "forward_plus", "games": { "Ember-Trail": { "platform": "linux-x86" } } }""");
        var config = ConfigLoader.Load();
        // The manifest URL comes from the shipped defaults because the user file leaves it out.
        Assert.Equal("http://localhost:8765/manifest.json", config.ManifestUrl);
        Assert.Equal("forward_plus", InstallPaths.LinuxRenderer);
        Assert.Equal("linux-x86", config.Games["ember-trail"].Platform);

        // Bad JSON, a wrong type for games and an array at the root each fall back to the shipped
        // defaults.
        foreach (var broken in new[] { "{ nope", """{ "games": 5 }""", "[]" })
        {
            File.WriteAllText(ConfigLoader.UserConfigPath(), broken);
            config = ConfigLoader.Load();
            Assert.Equal("gl_compatibility", config.LinuxRenderer);
            Assert.Equal("http://localhost:8765/manifest.json", config.ManifestUrl);
        }
    }

    [Fact]
    public void A_game_runs_on_its_chosen_platform_only_while_this_machine_can_run_it()
    {
        var config = TestEnv.Fresh();
        var own = InstallPaths.PlatformId();
        Assert.Equal(own, InstallPaths.ResolveGamePlatform("a"));
        // An unknown platform name falls back to this machine's platform.
        ConfigLoader.SetGameLaunchSettings(config, "a", "", "win-riscv");
        Assert.Equal(own, InstallPaths.ResolveGamePlatform("A"));
        // The x86 choice is only checked on linux-x64 machines.
        if (own != "linux-x64")
            return;
        // Surrounding spaces and upper case must not stop the x86 choice from matching.
        ConfigLoader.SetGameLaunchSettings(config, "a", "", " LINUX-X86 ");
        Assert.Equal("linux-x86", InstallPaths.ResolveGamePlatform("a"));
        Assert.True(InstallPaths.HasArchitectureChoice);
        Assert.Equal("Linux x86", InstallPaths.PlatformLabel("linux-x86"));
    }
}
