/*
 * Backs a settings dialog for one game. It reads the stored renderer and platform through
 * InstallPaths and shows them as combo box selections. Save turns the selections back into
 * RenderingMethod and Platform and closes with true. Cancel and Uninstall close with false, so
 * UninstallRequested is what tells those two apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace DravoNix.Launcher;

public partial class GameSettingsWindow : Window
{
    public bool UninstallRequested { get; private set; }

    public GameSettingsWindow() : this("", "Игра")
    {
    }

    public string RenderingMethod { get; private set; } = "";

    public string Platform { get; private set; } = "";

    public GameSettingsWindow(string gameId, string title, IEnumerable<string>? catalogPlatforms = null, bool canUninstall = false)
    {
        InitializeComponent();
        UninstallButton.IsVisible = canUninstall;
        GameTitleText.Text = string.IsNullOrWhiteSpace(title) ? "Параметры" : title;
        RenderingMethod = InstallPaths.GameRenderer(gameId);
        // Unknown or empty stored values fall to index 0, the build default; this mapping must
        // mirror the one in OnSave.
        RendererBox.SelectedIndex = RenderingMethod switch
        {
            "gl_compatibility" => 1,
            "forward_plus" => 2,
            _ => 0
        };
        FillArchitecture(gameId, catalogPlatforms);
    }

    private void FillArchitecture(string gameId, IEnumerable<string>? catalogPlatforms)
    {
        Platform = InstallPaths.ResolveGamePlatform(gameId);
        if (!InstallPaths.HasArchitectureChoice)
        {
            ArchitecturePanel.IsVisible = false;
            return;
        }

        ArchitecturePanel.IsVisible = true;
        Height = 460;
        MinHeight = 400;
        // Blank entries are dropped, the rest trimmed and matched case-insensitively, so " X86 "
        // matches "x86".
        var catalog = (catalogPlatforms ?? Array.Empty<string>())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        ArchitectureBox.Items.Clear();
        var selected = 0;
        var list = InstallPaths.CompatibleGamePlatforms();
        for (var i = 0; i < list.Count; i++)
        {
            var id = list[i];
            var label = InstallPaths.PlatformLabel(id);
            // An empty catalog flags nothing; otherwise any compatible id missing from it gets the
            // suffix.
            if (catalog.Count > 0 && !catalog.Contains(id))
                label += " — нет в каталоге";
            ArchitectureBox.Items.Add(new ComboBoxItem { Content = label, Tag = id });
            // If the resolved platform is not in the list, the first entry stays selected.
            if (id.Equals(Platform, StringComparison.OrdinalIgnoreCase))
                selected = i;
        }

        ArchitectureBox.SelectedIndex = selected;
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);

    private void OnUninstall(object? sender, RoutedEventArgs e)
    {
        UninstallRequested = true;
        Close(false);
    }

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        // Index 0, or no selection (-1), yields "", meaning the build's own renderer.
        RenderingMethod = RendererBox.SelectedIndex switch
        {
            1 => "gl_compatibility",
            2 => "forward_plus",
            _ => ""
        };
        // Tag carries the raw platform id; with no selection the resolved platform is kept.
        Platform = (ArchitectureBox.SelectedItem as ComboBoxItem)?.Tag as string ?? Platform;
        Close(true);
    }
}
