/*
 * Carries one update report: an optional fraction and a status text.
 */
namespace DravoNix.Launcher;

/// <summary>Прогресс обновления.</summary>
public sealed class UpdateProgress
{
    public double? Fraction { get; init; }
    public string Status { get; init; } = "";
}
