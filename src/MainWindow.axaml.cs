/*
 * Main launcher window: it fills the game list from a catalog manifest, first from the cached copy
 * while the window is built and then from a network fetch once it has loaded, and restores the
 * selection from a small JSON state file. Each selection runs through PresentSelected, which fills
 * the version line, the description and the screenshot carousel and, when asked, installs the
 * build before marking the game ready. A shared _busy flag, set through SetBusy and cleared by
 * Ready, Fail and the idle branches, decides which buttons work, and most handlers return early
 * while it is set. Screenshots live as in-memory streams, and a sequence counter drops late
 * downloads for a game that is no longer shown. The settings dialogs write through ConfigLoader
 * and then present the selected game again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using AnimatedImage.Avalonia;

namespace DravoNix.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Cancelled when the window closes. Its token goes to every catalog, notes, screenshot and
    /// install request, so pending work stops with the window.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Pixels of window height kept for the header, labels, description and bottom bar.
    /// RelayoutLogoFrame subtracts this from the window height to get the room left for the
    /// screenshot frame.
    /// </summary>
    private const double LogoChromeReserve = 430;
    /// <summary>
    /// Lower bound for both sides of the screenshot frame.
    /// </summary>
    private const double MinLogoSize = 160;

    private LauncherConfig _config = new();
    private UpdateClient? _client;
    private UpdateManifest? _manifest;
    private string _platform = "";
    /// <summary>
    /// True while an install, a launcher update or a visible catalog check runs.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Stops RefreshCatalogAsync from overlapping itself. It is separate from _busy, so a quiet
    /// background refresh does not lock Play or the game settings.
    /// </summary>
    private bool _catalogBusy;
    /// <summary>
    /// Set while ApplyCatalog swaps the list items and selection, so OnGameSelected ignores the
    /// selection changes that this causes.
    /// </summary>
    private bool _suppressSelect;
    /// <summary>
    /// Re-entrancy guard, because setting the frame size can raise size events that call
    /// RelayoutLogoFrame again.
    /// </summary>
    private bool _layoutingLogo;
    /// <summary>
    /// One read-only stream per non-empty screenshot of the shown game, and _slideIndex points into
    /// it. The window owns these streams and disposes them when they are replaced or cleared.
    /// </summary>
    private readonly List<MemoryStream> _logoStreams = [];
    /// <summary>
    /// Launcher version from the last applied manifest. It is shown after an arrow in the version
    /// line when it differs from the running version.
    /// </summary>
    private string? _catalogLauncherVersion;
    /// <summary>
    /// Incremented by every PresentLogos and ClearLogo call. A background screenshot download
    /// applies its result only if the counter still equals the value it captured.
    /// </summary>
    private int _logoSeq;
    /// <summary>
    /// Game whose slides are shown. It lets ApplySlides keep the current slide when the same game
    /// is refreshed.
    /// </summary>
    private string? _logoGameId;
    private int _slideIndex;
    /// <summary>
    /// True while the pointer is over the screenshot frame. The arrows are shown only while this is
    /// set and there are at least two slides.
    /// </summary>
    private bool _logoHover;

    public MainWindow()
    {
        InitializeComponent();
        Title = "DravoNix Launcher " + LauncherInfo.Version;
        // Window resizes also refit the 16:9 screenshot frame, not only size changes of the host
        // grid.
        SizeChanged += (_, _) => RelayoutLogoFrame();
        // The cached catalog is applied before the window appears, so the list is filled even
        // offline. The network refresh waits for Loaded.
        ApplyLocalChrome();
        Loaded += OnFirstLoaded;
        // The outstanding requests are cancelled first, then the screenshot streams and the client
        // are released.
        Closed += (_, _) =>
        {
            _lifetime.Cancel();
            ClearLogo();
            _client?.Dispose();
        };
    }

    private void ApplyLocalChrome()
    {
        try
        {
            _config = ConfigLoader.Load();
            _platform = InstallPaths.PlatformId();
            _client = new UpdateClient(_platform);
            SubtitleText.Text = "каталог  ·  " + _platform;
            VersionsText.Text = "Лаунчер " + LauncherInfo.Version;
            StatusText.Text = "Запуск…";
            // Without a cached manifest the list stays empty until RefreshCatalogAsync finishes.
            var cached = _client.TryLoadCachedManifest();
            if (cached is null)
                return;
            ApplyCatalog(cached, ReadSelectedId());
            // Shows the restored selection using only cached screenshots and without installing.
            // The task is not awaited because this runs from the constructor.
            _ = PresentSelected(installIfNeeded: false, logosFromNetwork: false);
        }
        catch (Exception ex)
        {
            Fail(ex.Message);
        }
    }

    /// <summary>
    /// The first network catalog check starts only once the window has loaded.
    /// </summary>
    private async void OnFirstLoaded(object? sender, RoutedEventArgs e) => await RefreshCatalogAsync();

    /// <summary>
    /// The list holds the GameEntry items set by ApplyCatalog. This is null when nothing is
    /// selected or the list is empty.
    /// </summary>
    private GameEntry? SelectedGame => GamesList.SelectedItem as GameEntry;

    /// <summary>
    /// Retry does not check _busy; overlapping fetches are stopped by _catalogBusy instead.
    /// </summary>
    private async void OnRetry(object? sender, RoutedEventArgs e) => await RefreshCatalogAsync();

    private async void OnRefreshCatalog(object? sender, RoutedEventArgs e)
    {
        if (_busy)
            return;
        // announceResult forces a visible check even when a catalog is already listed, and then
        // reports whether anything is newer.
        await RefreshCatalogAsync(announceResult: true);
    }

    private async void OnSettings(object? sender, RoutedEventArgs e)
    {
        if (_busy)
            return;

        var dlg = new SettingsWindow();
        var ok = await dlg.ShowDialog<bool?>(this);
        // Cancelling or closing the dialog returns something other than true, which discards the
        // edits.
        if (ok != true)
            return;

        // _config is changed before saving, so if the save fails the new folder and renderer still
        // hold in memory for this session.
        _config.GamesRoot = dlg.GamesRoot;
        _config.LinuxRenderer = dlg.LinuxRenderer;
        try
        {
            ConfigLoader.SaveUser(_config);
        }
        catch (Exception ex)
        {
            Fail("Не удалось сохранить настройки: " + ex.Message);
            return;
        }

        // Presenting again refreshes the version line and status for the new games folder. With no
        // selection, only the folder path is reported.
        if (SelectedGame is not null)
            await ShowSelectedAsync(installIfNeeded: false);
        else
            StatusText.Text = "Папка установки: " + InstallPaths.GamesRoot();
    }

    private async void OnGameSettings(object? sender, RoutedEventArgs e)
    {
        if (_busy || SelectedGame is null)
            return;

        // The captured entry is the one uninstalled. The launch settings below are stored under
        // SelectedGame.Id as it is when the dialog closes.
        var game = SelectedGame;
        var dlg = new GameSettingsWindow(
            game.Id,
            game.DisplayTitle,
            game.Platforms.Keys,
            UpdateClient.IsInstalled(game.Id));
        var ok = await dlg.ShowDialog<bool?>(this);
        // An uninstall request is checked before the dialog result, so it takes effect however the
        // dialog was closed. It is skipped if a job started while the dialog was open.
        if (dlg.UninstallRequested)
        {
            if (!_busy)
                await UninstallAsync(game);
            return;
        }

        if (ok != true)
            return;

        // Writes the rendering method and platform for this game into _config, and then the whole
        // config is saved.
        ConfigLoader.SetGameLaunchSettings(
            _config,
            SelectedGame.Id,
            dlg.RenderingMethod,
            dlg.Platform);
        try
        {
            ConfigLoader.SaveUser(_config);
        }
        catch (Exception ex)
        {
            Fail("Не удалось сохранить настройки игры: " + ex.Message);
            return;
        }

        // Presenting again may now report that another platform build is needed. The summary below
        // appears only when the game is ready for its catalog version.
        await ShowSelectedAsync(installIfNeeded: false);
        if (SelectedGame is null || !UpdateClient.GameReady(SelectedGame.Id, SelectedGame.Version))
            return;

        // Maps the stored renderer identifier to a readable name. Any other value, including an
        // empty one, means the build's own renderer.
        var rendering = dlg.RenderingMethod switch
        {
            "gl_compatibility" => "OpenGL Compatibility",
            "forward_plus" => "Forward+",
            _ => "графика как в сборке",
        };
        // ResolveGamePlatform gives the platform that will actually be used for this game, which
        // can be the one just chosen.
        var platform = InstallPaths.PlatformLabel(InstallPaths.ResolveGamePlatform(SelectedGame.Id));
        StatusText.Text = $"Для этой игры: {platform}, {rendering}.";
    }

    private async void OnGameSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressSelect)
            return;

        // The selection is saved on every user change so the next start restores it.
        SaveSelectedId();
        if (SelectedGame is null)
        {
            ClearLogo();
            GameSettingsButton.IsEnabled = false;
            return;
        }
        // While a job runs, only the description and screenshots follow the selection. Status,
        // buttons and installing stay with the running job.
        if (_busy)
        {
            await ShowDescriptionAsync(SelectedGame);
            PresentLogos(SelectedGame, fromNetwork: true);
            return;
        }

        // Selecting never installs; only Play starts a download.
        await ShowSelectedAsync(installIfNeeded: false);
    }

    private async void OnPlay(object? sender, RoutedEventArgs e)
    {
        if (_busy || SelectedGame is null)
            return;

        try
        {
            // A game not ready for its catalog version turns Play into Install or Update.
            // PresentSelected with installIfNeeded downloads it and leaves it ready, and a second
            // press launches it.
            if (!UpdateClient.GameReady(SelectedGame.Id, SelectedGame.Version))
            {
                await ShowSelectedAsync(installIfNeeded: true);
                return;
            }

            StatusText.Text = "Запуск…";
            // Play is disabled during the launch call to block a double start. The finally
            // re-enables it even when launching throws, and the outer catch shows the error.
            PlayButton.IsEnabled = false;
            try
            {
                await UpdateClient.LaunchGameAsync(SelectedGame.Id);
            }
            finally
            {
                PlayButton.IsEnabled = true;
            }
        }
        catch (Exception ex)
        {
            Fail(ex.Message);
        }
    }

    private async void OnUpdateLauncher(object? sender, RoutedEventArgs e)
    {
        if (_busy || _client is null || _manifest is null)
            return;

        // _busy stays set on success, because the window closes right after.
        SetBusy(true, "Обновление лаунчера…");
        var progress = new Progress<UpdateProgress>(ApplyProgress);
        try
        {
            await _client.InstallLauncherAsync(_manifest.Launcher, progress, _lifetime.Token);
            StatusText.Text = "Лаунчер перезапускается…";
            // Closing raises Closed, which cancels _lifetime and disposes the client.
            Close();
        }
        catch (Exception ex)
        {
            Fail("Не удалось обновить лаунчер: " + ex.Message);
        }
    }

    /// <param name="announceResult">После нажатия «Обновить» — показать, есть ли что обновлять.</param>
    private async Task RefreshCatalogAsync(bool announceResult = false)
    {
        if (_client is null || _catalogBusy)
            return;

        _catalogBusy = true;
        // hasUi means a catalog with at least one game is already listed, from the cache or from
        // an earlier fetch.
        var hasUi = _manifest is not null && _manifest.AllGames().Count > 0;
        // Quiet refresh disables only the Refresh button, so browsing and Play keep working.
        // Startup with a cache is quiet; startup without a cache and a Refresh click both show the
        // busy bar.
        var quietRefresh = hasUi && !announceResult;
        // Prefers the current selection and falls back to the saved id.
        var keepId = SelectedGame?.Id ?? ReadSelectedId();
        RetryButton.IsVisible = false;
        // A quiet refresh keeps the launcher update button until the new manifest decides whether
        // it is needed.
        if (!quietRefresh)
            UpdateLauncherButton.IsVisible = false;
        if (quietRefresh)
            RefreshButton.IsEnabled = false;
        else
        {
            SetBusy(true, "Проверка обновлений…");
            PlayButton.IsEnabled = false;
            GameSettingsButton.IsEnabled = false;
        }
        try
        {
            var manifest = await _client.FetchManifestAsync(_config.ManifestUrl, _lifetime.Token);
            var launchVer = manifest.Launcher.Version.Trim();
            // The launcher counts as outdated only when the catalog version differs by an exact
            // ordinal comparison, so "1.2" and "1.2.0" differ, and TryGetBuild finds a build in
            // the launcher entry.
            var launcherOutdated = !string.Equals(
                    LauncherInfo.Version,
                    launchVer,
                    StringComparison.Ordinal)
                && _client.TryGetBuild(manifest.Launcher, out _);
            UpdateLauncherButton.IsVisible = launcherOutdated;
            ApplyCatalog(manifest, keepId);
            // Presenting the selection clears the busy state set above, through Ready or through
            // the idle branch. A job started before a quiet refresh ends keeps its status and
            // buttons instead.
            if (!quietRefresh || !_busy)
                await ShowSelectedAsync(installIfNeeded: false);
            // Announced after presenting, so this message replaces the status that PresentSelected
            // wrote.
            if (announceResult)
                AnnounceUpdateCheck(launcherOutdated, launchVer);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // A job started before a quiet refresh ends keeps its status and buttons.
            if (quietRefresh && _busy)
                return;
            // A listed catalog stays on screen. Play is enabled if the game is ready or any
            // executable is found in its current install folder, so an older build can still start
            // offline.
            if (hasUi)
            {
                _busy = false;
                PlayButton.IsEnabled = SelectedGame is not null
                    && (UpdateClient.GameReady(SelectedGame.Id, SelectedGame.Version)
                        || UpdateClient.FindGameExecutable(
                               InstallPaths.CurrentGameDir(SelectedGame.Id)) is not null);
                GameSettingsButton.IsEnabled = SelectedGame is not null;
                RetryButton.IsVisible = true;
                RefreshButton.IsEnabled = true;
                Progress.IsIndeterminate = false;
                Progress.Value = 0;
                StatusText.Text = "Нет связи с каталогом. Показана сохранённая копия.\n" + ex.Message;
                return;
            }
            // With nothing listed there is no fallback, so the error is shown as a plain failure.
            Fail(ex.Message);
        }
        finally
        {
            // Released in finally so Refresh or Retry can run again after errors and cancellation.
            _catalogBusy = false;
        }
    }

    private void ApplyCatalog(UpdateManifest manifest, string? keepId)
    {
        _manifest = manifest;
        _catalogLauncherVersion = manifest.Launcher.Version.Trim();
        // Without this, swapping ItemsSource and setting SelectedIndex would run OnGameSelected,
        // which saves the id and starts a presentation. Callers present the selection themselves
        // afterwards.
        _suppressSelect = true;
        var games = manifest.AllGames().ToList();
        GamesList.ItemsSource = games;
        // Defaults to the first game. keepId is matched ignoring case, and an id missing from the
        // catalog falls back to index 0.
        var index = 0;
        if (!string.IsNullOrWhiteSpace(keepId))
        {
            for (var i = 0; i < games.Count; i++)
            {
                if (string.Equals(games[i].Id, keepId, StringComparison.OrdinalIgnoreCase))
                {
                    index = i;
                    break;
                }
            }
        }

        // An empty catalog leaves nothing selected, and PresentSelected then reports that there
        // are no games.
        if (games.Count > 0)
            GamesList.SelectedIndex = index;
        _suppressSelect = false;
    }

    private async Task ShowSelectedAsync(bool installIfNeeded)
        => await PresentSelected(installIfNeeded, logosFromNetwork: true);

    private async Task PresentSelected(bool installIfNeeded, bool logosFromNetwork)
    {
        // With no client or no selection, the view reports an empty catalog and puts every control
        // back to idle.
        if (_client is null || SelectedGame is null)
        {
            _busy = false;
            StatusText.Text = "В каталоге нет игр.";
            PlayButton.IsEnabled = false;
            GameSettingsButton.IsEnabled = false;
            RefreshButton.IsEnabled = true;
            Progress.IsIndeterminate = false;
            ClearLogo();
            return;
        }

        var game = SelectedGame;
        // Returns the installed version or null, which decides whether Play reads Install or
        // Update.
        var installed = RefreshVersionLine(game);
        await ShowDescriptionAsync(game);
        PresentLogos(game, logosFromNetwork);
        // A ready game only needs the Play label and the ready status.
        if (UpdateClient.GameReady(game.Id, game.Version))
        {
            PlayButton.Content = "Играть";
            Ready(game.DisplayTitle + " готова.");
            return;
        }

        PlayButton.Content = installed is null ? "Установить" : "Обновить";
        // Display only: status and buttons go back to idle, and Play is enabled so that pressing
        // it installs.
        if (!installIfNeeded)
        {
            _busy = false;
            PlayButton.IsEnabled = true;
            GameSettingsButton.IsEnabled = true;
            RetryButton.IsVisible = false;
            RefreshButton.IsEnabled = true;
            Progress.IsIndeterminate = false;
            Progress.Value = 0;
            var chosen = InstallPaths.ResolveGamePlatform(game.Id);
            var installedPlatform = UpdateClient.ReadInstalledGamePlatform(game.Id);
            // True only when an installed copy records a platform that differs, ignoring case,
            // from the one now resolved. An example is a build installed for platform A after the
            // game settings chose platform B.
            var platformChanged = installed is not null
                && !string.IsNullOrWhiteSpace(installedPlatform)
                && !string.Equals(installedPlatform, chosen, StringComparison.OrdinalIgnoreCase);
            // Three messages: not installed, installed for the other platform so it must be
            // downloaded again, or installed version X while the catalog offers Y.
            StatusText.Text = installed is null
                ? game.DisplayTitle + " ещё не установлена."
                : platformChanged
                    ? $"Установлена {InstallPaths.PlatformLabel(installedPlatform)}. Выбрана {InstallPaths.PlatformLabel(chosen)} — нужна повторная загрузка."
                    : $"Доступна {game.Version}. Сейчас {installed}.";
            return;
        }

        SetBusy(true, "Загрузка " + game.DisplayTitle + "…");
        try
        {
            var chosen = InstallPaths.ResolveGamePlatform(game.Id);
            // Stops early when the catalog has no build for the resolved platform, and the error
            // names that platform.
            if (!_client.TryGetBuild(game, chosen, out _))
                throw new InvalidOperationException("Нет сборки для " + chosen + ".");
            var progress = new Progress<UpdateProgress>(ApplyProgress);
            await _client.InstallGameAsync(game, progress, _lifetime.Token);
            // Checked again after installing, so an install that ends without a ready game is
            // reported as an error.
            if (!UpdateClient.GameReady(game.Id, game.Version))
                throw new InvalidOperationException("После установки игра не найдена.");
            RefreshVersionLine(game);
            PlayButton.Content = "Играть";
            Ready(game.DisplayTitle + " обновлена.");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // If the game sets a minimum version and CanPlayOffline accepts the installed copy for
            // it, Play stays available with Retry shown. Otherwise it is a plain failure.
            var minVer = game.MinVersion;
            if (!string.IsNullOrWhiteSpace(minVer) && UpdateClient.CanPlayOffline(game.Id, minVer))
            {
                PlayButton.Content = "Играть";
                StatusText.Text = "Каталог недоступен, запущена установленная сборка.\n" + ex.Message;
                PlayButton.IsEnabled = true;
                GameSettingsButton.IsEnabled = true;
                RetryButton.IsVisible = true;
                RefreshButton.IsEnabled = true;
                Progress.IsIndeterminate = false;
                Progress.Value = 0;
                _busy = false;
                return;
            }
            Fail(ex.Message);
        }
    }

    /// <summary>
    /// Replaces the status only when there is nothing to do. When the selected game still needs
    /// installing or updating, the status from PresentSelected stays.
    /// </summary>
    private void AnnounceUpdateCheck(bool launcherOutdated, string? catalogLauncherVersion)
    {
        if (launcherOutdated)
        {
            StatusText.Text = "Доступна новая версия лаунчера "
                + catalogLauncherVersion + ".";
            return;
        }

        if (SelectedGame is null)
        {
            StatusText.Text = "Обновлений нет.";
            return;
        }

        if (UpdateClient.GameReady(SelectedGame.Id, SelectedGame.Version))
            StatusText.Text = "Обновлений нет.";
    }

    private string? RefreshVersionLine(GameEntry game)
    {
        var installed = UpdateClient.ReadInstalledGameVersion(game.Id);
        var installedPlatform = UpdateClient.ReadInstalledGamePlatform(game.Id);
        // Example: running launcher 1.0 with catalog 1.1, installed game 0.9 with no recorded
        // platform, and catalog game 1.0 give "Лаунчер 1.0 → 1.1   ·   Title: 0.9 / 1.0".
        var gameCell = installed is null
            ? "не установлена"
            : string.IsNullOrWhiteSpace(installedPlatform)
                ? installed
                : installed + " (" + InstallPaths.PlatformLabel(installedPlatform) + ")";
        var launcherCell = "Лаунчер " + LauncherInfo.Version;
        if (!string.IsNullOrWhiteSpace(_catalogLauncherVersion)
            && !string.Equals(LauncherInfo.Version, _catalogLauncherVersion, StringComparison.Ordinal))
            launcherCell += " → " + _catalogLauncherVersion;
        VersionsText.Text = $"{launcherCell}   ·   {game.DisplayTitle}: {gameCell} / {game.Version}";
        return installed;
    }

    private async Task ShowDescriptionAsync(GameEntry game)
    {
        // An inline description from the catalog wins, and no cache or network is used.
        if (!string.IsNullOrWhiteSpace(game.Description))
        {
            DescriptionText.Text = game.Description.Trim();
            return;
        }

        // Cached notes appear at once, and fetched notes replace them when the fetch succeeds.
        var cached = _client?.TryReadCachedNotes(game.Id);
        if (cached is not null)
            DescriptionText.Text = cached;

        // With no client or no notes URL, the cached text stays, or a placeholder is shown when
        // nothing is cached.
        if (_client is null || string.IsNullOrWhiteSpace(game.NotesUrl))
        {
            if (cached is null)
                DescriptionText.Text = "Описание этой игры пока не задано.";
            return;
        }

        try
        {
            DescriptionText.Text = await _client.FetchNotesAsync(
                game.Id,
                game.NotesUrl,
                _lifetime.Token);
        }
        catch
        {
            // A failed fetch keeps the cached text. The error message appears only when nothing
            // was cached.
            if (cached is null)
                DescriptionText.Text = "Не удалось загрузить описание.";
        }
    }

    private void PresentLogos(GameEntry game, bool fromNetwork)
    {
        if (_client is null)
            return;

        // Taking a new sequence number first makes any earlier download for another selection
        // stale.
        var seq = ++_logoSeq;
        var gameId = game.Id;
        var urls = game.AllLogoUrls();
        var cached = _client.ReadCachedLogos(gameId, urls);
        // Cached slides appear at once. An empty set hides the image.
        ApplySlides(gameId, cached);

        // The constructor passes false so that nothing goes to the network before the window has
        // loaded.
        if (!fromNetwork)
            return;
        // Runs unawaited, and its errors are caught inside.
        _ = RefreshLogosInBackground(game, seq);
    }

    private async Task RefreshLogosInBackground(GameEntry game, int seq)
    {
        if (_client is null)
            return;

        IReadOnlyList<byte[]> slides;
        try
        {
            slides = await _client.FetchLogosAsync(
                game.Id,
                game.AllLogoUrls(),
                _lifetime.Token);
            // A stale result is dropped before it is sent to the UI thread.
            if (seq != _logoSeq)
                return;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Checked again on the UI thread, because another selection may have started in
                // between.
                if (seq != _logoSeq)
                    return;
                // The selected game must still be the one these slides were fetched for.
                if (SelectedGame is null
                    || !string.Equals(SelectedGame.Id, game.Id, StringComparison.OrdinalIgnoreCase))
                    return;
                ApplySlides(game.Id, slides);
            });
        }
        catch
        {
            // On failure the logo is cleared only if this request is still current and nothing is
            // shown, so cached slides survive a network error.
            if (seq == _logoSeq && _logoStreams.Count == 0)
                await Dispatcher.UIThread.InvokeAsync(ClearLogo);
        }
    }

    /// <summary>Замена набора скриншотов без мигания: старый слайд остаётся, пока подменяем источник.</summary>
    private void ApplySlides(string gameId, IReadOnlyList<byte[]> slides)
    {
        // Refreshing the same game keeps the slide index while it is in range. For example, on
        // slide 2 of 3 cached, a fetch of 4 stays on 2, but a fetch of 2 goes back to 0.
        var sameGame = string.Equals(_logoGameId, gameId, StringComparison.OrdinalIgnoreCase);
        _logoGameId = gameId;

        var old = _logoStreams.ToList();
        _logoStreams.Clear();
        foreach (var bytes in slides)
        {
            // Empty byte arrays are skipped, so they get no stream and no dot.
            if (bytes.Length > 0)
                _logoStreams.Add(new MemoryStream(bytes, writable: false));
        }
        if (!sameGame || _slideIndex >= _logoStreams.Count)
            _slideIndex = 0;
        ShowCurrentSlide();

        // Старые потоки освобождаются только после подмены источника.
        foreach (var s in old)
            s.Dispose();

        // The dots and arrows follow the new slide count.
        RebuildDots();
        UpdateCarouselChrome();
    }

    private void ShowCurrentSlide()
    {
        // Tries slides until one loads. A stream that throws when it is wrapped or assigned is
        // removed and disposed, and the index wraps to 0 if it then points past the end.
        while (_logoStreams.Count > 0)
        {
            if (_slideIndex >= _logoStreams.Count)
                _slideIndex = 0;

            var stream = _logoStreams[_slideIndex];
            try
            {
                // Rewinds the stream, because it may have been read when it was shown before.
                stream.Position = 0;
                LogoImage.SetValue(
                    ImageBehavior.AnimatedSourceProperty,
                    new AnimatedImageSourceStream(stream));
                LogoImage.IsVisible = true;
                return;
            }
            catch
            {
                _logoStreams.RemoveAt(_slideIndex);
                stream.Dispose();
            }
        }

        // No slide loaded, so the image is hidden and both the animated and the static source are
        // cleared.
        LogoImage.IsVisible = false;
        try { LogoImage.ClearValue(ImageBehavior.AnimatedSourceProperty); }
        catch { }
        LogoImage.Source = null;
    }

    private void ClearLogo()
    {
        // Bumping the sequence stops a pending download from filling the carousel again after the
        // clear.
        _logoSeq++;
        _logoGameId = null;
        _slideIndex = 0;
        _logoHover = false;
        foreach (var s in _logoStreams)
            s.Dispose();
        _logoStreams.Clear();
        LogoImage.IsVisible = false;
        LogoImage.ClearValue(ImageBehavior.AnimatedSourceProperty);
        LogoImage.Source = null;
        RebuildDots();
        UpdateCarouselChrome();
    }

    private void RebuildDots()
    {
        LogoDots.Children.Clear();
        LogoDots.IsVisible = _logoStreams.Count > 1;
        // Dots appear only for two or more slides.
        if (_logoStreams.Count <= 1)
            return;

        for (var i = 0; i < _logoStreams.Count; i++)
        {
            // Copies the loop index so that each dot's handler keeps its own slide.
            var idx = i;
            var dot = new Avalonia.Controls.Shapes.Ellipse();
            dot.Classes.Add("logoDot");
            if (i == _slideIndex)
                dot.Classes.Add("active");
            dot.PointerPressed += (_, e) =>
            {
                // Marked handled so the frame's press handler does not also move to the next
                // slide.
                e.Handled = true;
                GoToSlide(idx);
            };
            LogoDots.Children.Add(dot);
        }
    }

    private void UpdateCarouselChrome()
    {
        var show = _logoStreams.Count > 1 && _logoHover;
        foreach (var nav in new[] { LogoPrev, LogoNext })
        {
            nav.Opacity = show ? 1 : 0;
            nav.IsHitTestVisible = show;
        }
    }

    private void GoToSlide(int index)
    {
        if (_logoStreams.Count == 0)
            return;
        var n = _logoStreams.Count;
        // Wraps in both directions. With n = 3, -1 gives ((-1 % 3) + 3) % 3 = 2, and 3 gives (0 +
        // 3) % 3 = 0.
        _slideIndex = ((index % n) + n) % n;
        ShowCurrentSlide();
        RebuildDots();
    }

    private void OnLogoPrev(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        GoToSlide(_slideIndex - 1);
    }

    private void OnLogoNext(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        GoToSlide(_slideIndex + 1);
    }

    private void OnLogoPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button moves the carousel.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        if (_logoStreams.Count <= 1)
            return;
        // Presses on the arrows, their icons, the dots or the dot row are left to those controls.
        // A press anywhere else on the frame moves to the next slide.
        if (e.Source is Button or PathIcon or Avalonia.Controls.Shapes.Ellipse or StackPanel)
            return;
        e.Handled = true;
        GoToSlide(_slideIndex + 1);
    }

    private void OnLogoWheel(object? sender, PointerWheelEventArgs e)
    {
        if (_logoStreams.Count <= 1)
            return;
        e.Handled = true;
        // Wheel down (negative Y) goes forward, and wheel up goes back.
        GoToSlide(_slideIndex + (e.Delta.Y < 0 ? 1 : -1));
    }

    private void OnLogoPointerEntered(object? sender, PointerEventArgs e)
    {
        _logoHover = true;
        UpdateCarouselChrome();
    }

    private void OnLogoPointerExited(object? sender, PointerEventArgs e)
    {
        _logoHover = false;
        UpdateCarouselChrome();
    }

    private void OnLogoHostSizeChanged(object? sender, SizeChangedEventArgs e)
        => RelayoutLogoFrame();

    /// <summary>
    /// Fits a 16:9 frame into the host width and the window height minus LogoChromeReserve.
    /// </summary>
    private void RelayoutLogoFrame()
    {
        if (_layoutingLogo || LogoHost is null || LogoFrame is null)
            return;

        var availW = LogoHost.Bounds.Width;
        // Before the host is measured its width is about 0. The width is then estimated as the
        // window width minus the side margins (28 + 28), the list column (248) and the gap (12).
        if (availW <= 1)
            availW = Math.Max(MinLogoSize, Width - 56 - 248 - 12);

        var availH = Math.Max(MinLogoSize, Bounds.Height - LogoChromeReserve);
        // Example at window height 740: the room left is 310. A width of 500 gives a height of
        // 281.25, which fits. A width of 600 gives 337.5, which is too tall, so the height becomes
        // 310 and the width about 551.1.
        var targetH = availW * 9.0 / 16.0;
        var targetW = availW;
        if (targetH > availH)
        {
            targetH = availH;
            targetW = targetH * 16.0 / 9.0;
        }

        targetW = Math.Max(MinLogoSize, targetW);
        // The height is recomputed from the clamped width and then raised to the minimum. A width
        // of 160 gives 90, which becomes 160, so at the minimum the frame is square.
        targetH = Math.Max(MinLogoSize, targetW * 9.0 / 16.0);

        const double epsilon = 0.5;
        // Changes under half a pixel are ignored, so size events do not keep setting nearly equal
        // values.
        if (Math.Abs(LogoFrame.Width - targetW) < epsilon
            && Math.Abs(LogoFrame.Height - targetH) < epsilon)
            return;

        _layoutingLogo = true;
        try
        {
            LogoFrame.Width = targetW;
            LogoFrame.Height = targetH;
        }
        finally
        {
            _layoutingLogo = false;
        }
    }

    private async Task UninstallAsync(GameEntry game)
    {
        // The prompt says saves and game settings stay; UninstallGame runs only after
        // confirmation.
        if (!await ConfirmAsync("Удалить «" + game.DisplayTitle + "» с этого устройства?\nСохранения и настройки игры останутся."))
            return;
        try
        {
            UpdateClient.UninstallGame(game.Id);
        }
        catch (Exception ex)
        {
            Fail("Не удалось удалить игру (закройте её и повторите): " + ex.Message);
            return;
        }
        // Presenting again relabels Play as Install, and the status is then replaced with the
        // removal message.
        await ShowSelectedAsync(installIfNeeded: false);
        StatusText.Text = game.DisplayTitle + " удалена.";
    }

    private async Task<bool> ConfirmAsync(string text)
    {
        var result = false;
        var dlg = new Window
        {
            Title = "Удаление игры",
            Width = 380,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(20),
                Spacing = 16,
                Children =
                {
                    new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        Spacing = 8,
                        Children =
                        {
                            new Button { Content = "Удалить", MinWidth = 96 },
                            new Button { Content = "Отмена", MinWidth = 96 },
                        },
                    },
                },
            },
        };
        // Handlers are attached by walking the tree built above: child 1 is the button row, whose
        // button 0 confirms and button 1 cancels. Closing the dialog any other way leaves the
        // result false.
        if (dlg.Content is StackPanel p
            && p.Children[1] is StackPanel row
            && row.Children[0] is Button confirm
            && row.Children[1] is Button cancel)
        {
            confirm.Click += (_, _) => { result = true; dlg.Close(); };
            cancel.Click += (_, _) => dlg.Close();
        }
        await dlg.ShowDialog(this);
        return result;
    }

    private void Ready(string status)
    {
        // Idle state after success: Play is on, and the progress bar is full.
        _busy = false;
        StatusText.Text = status;
        PlayButton.IsEnabled = true;
        GameSettingsButton.IsEnabled = SelectedGame is not null;
        RetryButton.IsVisible = false;
        RefreshButton.IsEnabled = true;
        Progress.IsIndeterminate = false;
        Progress.Value = 1;
    }

    private void Fail(string message)
    {
        _busy = false;
        StatusText.Text = message;
        // Play stays usable only when an executable exists in the game's current folder, even if
        // that build is out of date.
        PlayButton.IsEnabled = SelectedGame is not null
            && UpdateClient.FindGameExecutable(InstallPaths.CurrentGameDir(SelectedGame.Id)) is not null;
        GameSettingsButton.IsEnabled = SelectedGame is not null;
        RetryButton.IsVisible = true;
        RefreshButton.IsEnabled = true;
        Progress.IsIndeterminate = false;
        Progress.Value = 0;
    }

    private void SetBusy(bool busy, string status)
    {
        _busy = busy;
        StatusText.Text = status;
        // Play is always disabled here, and the progress bar becomes indeterminate until
        // ApplyProgress reports a fraction.
        PlayButton.IsEnabled = false;
        GameSettingsButton.IsEnabled = !busy && SelectedGame is not null;
        RefreshButton.IsEnabled = !busy;
        Progress.IsIndeterminate = true;
        Progress.Value = 0;
    }

    private void ApplyProgress(UpdateProgress p)
    {
        // Run on the UI thread so updates work from any thread that reports; already there, it runs
        // at once, so a late report cannot overwrite the final status. A null fraction switches
        // the bar to indeterminate.
        Dispatcher.UIThread.Invoke(() =>
        {
            StatusText.Text = p.Status;
            if (p.Fraction is { } f)
            {
                Progress.IsIndeterminate = false;
                Progress.Value = f;
            }
            else
                Progress.IsIndeterminate = true;
        });
    }

    private void SaveSelectedId()
    {
        if (SelectedGame is null)
            return;
        // Writes {"selectedGameId": id} to the state file. Write errors are ignored, so a failure
        // only loses the remembered selection.
        try
        {
            Directory.CreateDirectory(InstallPaths.DataRoot());
            File.WriteAllText(InstallPaths.StatePath(), JsonSerializer.Serialize(new
            {
                selectedGameId = SelectedGame.Id,
            }));
        }
        catch { }
    }

    private static string? ReadSelectedId()
    {
        // Returns null for a missing file, bad JSON or a missing property. A non-string value
        // makes GetString throw, and the catch then also returns null.
        try
        {
            var path = InstallPaths.StatePath();
            if (!File.Exists(path))
                return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return doc.RootElement.TryGetProperty("selectedGameId", out var v) ? v.GetString() : null;
        }
        catch { return null; }
    }
}
