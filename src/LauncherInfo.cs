/*
 * The running launcher's version, taken from the assembly version that the project file sets.
 */
namespace DravoNix.Launcher;

internal static class LauncherInfo
{
    /// <summary>Three parts, e.g. "1.0.0", as the catalog's launcher entry writes it.</summary>
    public static string Version { get; } = typeof(LauncherInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
