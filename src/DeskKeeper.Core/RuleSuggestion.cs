namespace DeskKeeper.Core;

/// <summary>
/// A pattern DeskKeeper noticed in the user's own file moves, and the rule it offers
/// to turn into automatic behaviour.
/// </summary>
public sealed record RuleSuggestion(
    FileRule Rule,
    int FileCount,
    IReadOnlyList<string> Examples,
    string Signature)
{
    public string Text
    {
        get
        {
            // The wording prefers a recognised document kind, then the name fragment, then the
            // file type, and falls back to plain "files" when none is set.
            var what = DocumentKinds.Find(Rule.ContentKind) is { } k
                ? $"{FileCount} {k.FolderName.ToLowerInvariant()}"
                : Rule.NameContains is { } n
                    ? $"{FileCount} files with \"{n}\" in the name"
                    : $"{FileCount} {Rule.FileType?.ToLowerInvariant() ?? "files"}";
            return $"You moved {what} into {Rule.MoveTo} yourself. " +
                   $"Do that automatically from now on?";
        }
    }
}
