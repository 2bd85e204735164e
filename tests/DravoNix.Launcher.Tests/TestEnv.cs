// Shared set-up: each test gets its own data folder (XDG_DATA_HOME) and, where it needs one, the
// catalog stand-in on a free localhost port.
using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DravoNix.CatalogServer;
using DravoNix.Launcher;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(DravoNix.Launcher.Tests.TestEnv))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DravoNix.Launcher.Tests;

public static class TestEnv
{
    /// <summary>
    /// The assembly's AvaloniaTestApplication attribute uses this builder: App on the headless
    /// platform, so windows exist without a screen.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>A fresh data folder, with the catalog address pointing at url.</summary>
    public static LauncherConfig Fresh(string url = "http://localhost:1/manifest.json")
    {
        // Creates a new GUID folder under temp on each call. XDG_DATA_HOME is process-wide, which
        // is why the assembly disables parallel tests.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "dravonix-tests", Guid.NewGuid().ToString("N")));
        // Loads defaults and any user file first; only the catalog address is then replaced and
        // saved.
        var config = ConfigLoader.Load();
        config.ManifestUrl = url;
        ConfigLoader.SaveUser(config);
        return config;
    }

    public sealed class Server : IDisposable
    {
        /// <summary>
        /// Each server gets its own temp folder for the built catalog.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "dravonix-tests", Guid.NewGuid().ToString("N"));
        public readonly string Url;
        private readonly IDisposable _listener;

        public Server(string gameVersion = "1.0.0", string runtime = "4.3", string launcherVersion = "1.0.0", string? launcherDir = null)
        {
            // Binding to port 0 lets the OS choose a free port, which is read back and released so
            // Catalog.Serve can use it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Build gets the base address including the port.
            Catalog.Build(Root, $"http://localhost:{port}/", gameVersion, runtime, launcherVersion, launcherDir);
            _listener = Catalog.Serve(Root, port);
            Url = $"http://localhost:{port}/manifest.json";
        }

        /// <summary>
        /// Only the listener is disposed; the files under Root are not deleted here.
        /// </summary>
        public void Dispose() => _listener.Dispose();
    }

    public static async Task<UpdateManifest> Install(string url, string gameId = "ember-trail")
    {
        // Installs without a window: fetch the manifest, pick the game (Single throws if it is
        // missing or repeated), then install with a progress sink that is never read.
        using var client = new UpdateClient(InstallPaths.PlatformId());
        var manifest = await client.FetchManifestAsync(url, CancellationToken.None);
        await client.InstallGameAsync(manifest.AllGames().Single(g => g.Id == gameId), new Progress<UpdateProgress>(), CancellationToken.None);
        return manifest;
    }

    public static async Task Until(Func<bool> condition, string what)
    {
        // Polls up to 500 times, 20 ms apart, for roughly ten seconds plus the work itself. Each
        // round runs queued UI jobs so headless dispatcher work moves forward.
        for (var i = 0; i < 500 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        // The condition is checked once more after the loop, so the failure message names what
        // timed out.
        Assert.True(condition(), "timed out waiting for " + what);
    }

    /// <summary>
    /// The null-forgiving operator means a missing control comes back as null and fails at its
    /// first use.
    /// </summary>
    public static T Find<T>(this Window window, string name) where T : Control => window.FindControl<T>(name)!;

    public static string Status(this Window window) => window.Find<TextBlock>("StatusText").Text ?? "";

    /// <summary>
    /// Raises Click directly as a routed event, so its handlers run before Press returns.
    /// </summary>
    public static void Press(this Button button) => button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    /// <summary>
    /// Returns the first button anywhere in the visual tree whose content equals the text. First
    /// throws when there is none.
    /// </summary>
    public static Button ButtonWith(this Window window, string content)
        => window.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, content));

    /// <summary>The dialog that owner has opened.</summary>
    public static async Task<T> Dialog<T>(this Window owner) where T : Window
    {
        T? dialog = null;
        // The assignment inside the condition keeps the dialog that was found.
        await Until(() => (dialog = owner.OwnedWindows.OfType<T>().FirstOrDefault()) is not null, typeof(T).Name);
        return dialog!;
    }

    /// <summary>The arguments the sample game was started with, one per line.</summary>
    public static async Task<string> GameArgs(string gameId = "ember-trail")
    {
        var path = Path.Combine(InstallPaths.CurrentGameDir(gameId), "logs", "args.txt");
        // Waits until the file exists and is non-empty, since the game writes it only after it has
        // started.
        await Until(() => File.Exists(path) && File.ReadAllText(path).Length > 0, "the game's argument file");
        return File.ReadAllText(path);
    }

    public static async Task<MainWindow> OpenMain(Func<MainWindow, bool> ready, string what)
    {
        // The window is constructed, then shown; showing it is what leads to Loaded.
        var window = new MainWindow();
        window.Show();
        // Loaded starts the first catalog refresh; waiting for it keeps it from overlapping the test.
        await Until(() => window.IsLoaded && ready(window), what);
        return window;
    }
}
