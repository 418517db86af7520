/*
 * Immutable records holding one changelog release and its highlight lines.
 */
namespace MileTo.Wpf.Shell;

public sealed record ChangelogItem(string Text);

public sealed record ChangelogVersion(
    string Version,
    string Date,
    string Tagline,
    bool IsCurrent,
    IReadOnlyList<ChangelogItem> Highlights);
