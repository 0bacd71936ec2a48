/*
 * Holds one changelog entry that can only be set at initialization. Strings default to empty and
 * the three item lists default to empty arrays, so readers need no null checks when a field is not
 * supplied.
 */
namespace RalleVex.Launcher.Models;

public sealed class ChangelogEntry
{
    public string Id { get; init; } = string.Empty;

    public string Number { get; init; } = string.Empty;

    public string Title { get; init; } = string.Empty;

    public string PackageName { get; init; } = string.Empty;

    public string PackageColor { get; init; } = "#888890";

    public bool ArmaSyncRequired { get; init; }

    public bool IsMajor { get; init; }

    /// <summary>
    /// Stays DateTime.MinValue when not initialized.
    /// </summary>
    public DateTime PublishDate { get; init; }

    public IReadOnlyList<string> NewItems { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> ChangeItems { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> BugfixItems { get; init; } = Array.Empty<string>();
}
