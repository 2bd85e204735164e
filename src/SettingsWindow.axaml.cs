/*
 * Lets the user edit the games folder and the Linux renderer, and reports the outcome through
 * Close(true) or Close(false), with GamesRoot and LinuxRenderer left for the caller to read
 * afterwards. The constructor fills the controls from InstallPaths, and an empty box means the
 * default folder. Browse and Reset only change the text box. Save turns the text into an absolute,
 * existing folder and closes. If that fails, the window stays open and shows the error in the hint
 * line.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;

namespace DravoNix.Launcher;

public partial class SettingsWindow : Window
{
    public string GamesRoot { get; private set; } = "";
    public string LinuxRenderer { get; private set; } = "gl_compatibility";

    public SettingsWindow()
    {
        InitializeComponent();
        // Only a custom root is shown; otherwise the box stays empty and the watermark stands for
        // the default.
        GamesRoot = InstallPaths.HasCustomGamesRoot ? InstallPaths.GamesRoot() : "";
        GamesRootBox.Text = GamesRoot;
        DefaultHint.Text = "По умолчанию: " + InstallPaths.DefaultGamesRoot();
        LinuxRenderer = InstallPaths.LinuxRenderer;
        // Index 1 is the Vulkan item and any other value selects OpenGL at index 0, the same
        // mapping ReadRenderer uses in reverse.
        LinuxRendererBox.SelectedIndex = LinuxRenderer == "forward_plus" ? 1 : 0;
        if (OperatingSystem.IsLinux())
        {
            LinuxRendererPanel.IsVisible = true;
            // The renderer panel starts hidden, so the window is made taller only when that panel
            // is shown.
            Height = 420;
            MinHeight = 380;
        }
    }

    private async void OnBrowse(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var options = new FolderPickerOpenOptions
        {
            Title = "Папка для игр",
            AllowMultiple = false
        };
        // A blank box starts the picker at the current games root rather than at the picker's own
        // default.
        var seed = string.IsNullOrWhiteSpace(GamesRootBox.Text)
            ? InstallPaths.GamesRoot()
            : GamesRootBox.Text.Trim();
        if (Directory.Exists(seed))
        {
            // Only an existing folder is suggested; if this returns null, the picker opens
            // wherever the platform chooses.
            var suggested = await StorageProvider.TryGetFolderFromPathAsync(seed);
            if (suggested != null)
            {
                options.SuggestedStartLocation = suggested;
            }
        }

        var picked = await StorageProvider.OpenFolderPickerAsync(options);
        if (picked.Count > 0)
        {
            // An item with no local path leaves the box unchanged.
            var localPath = picked[0].TryGetLocalPath();
            if (!string.IsNullOrWhiteSpace(localPath))
            {
                GamesRootBox.Text = localPath;
            }
        }
    }

    private void OnReset(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        GamesRootBox.Text = "";
    }

    private void OnCancel(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close(false);
    }

    private void OnSave(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        LinuxRenderer = ReadRenderer();
        var raw = GamesRootBox.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(raw))
        {
            GamesRoot = "";
            Close(true);
            return;
        }
        try
        {
            // A relative entry resolves against the working directory, and CreateDirectory does
            // nothing if the folder already exists.
            var full = Path.GetFullPath(raw);
            Directory.CreateDirectory(full);
            GamesRoot = full;
            Close(true);
        }
        catch (Exception ex)
        {
            // This replaces the default-folder hint until the window is reopened.
            DefaultHint.Text = "Не удалось использовать папку: " + ex.Message;
        }
    }

    private string ReadRenderer()
    {
        // Any index other than 1, including -1 for no selection, yields OpenGL.
        return LinuxRendererBox.SelectedIndex == 1 ? "forward_plus" : "gl_compatibility";
    }
}
