using System.Collections.Generic;
using System.Linq;

namespace DeskKeeper.Core;

/// <summary>A *kind* of document — what the thing IS, independent of where you
/// want folders named.</summary>
public sealed record DocumentKind(string Name, string FolderName, string WithArticle);

/// <summary>A kind a document scored as, and why.</summary>
public sealed record DocumentKindMatch(DocumentKind Kind, int Score, IReadOnlyList<string> Evidence)
{
    /// <summary>
    /// Quotes at most the first three evidence strings; with no evidence the text ends "(found )".
    /// </summary>
    public string Explain() =>
        $"Looks like {Kind.WithArticle} (found {string.Join(", ", Evidence.Take(3).Select(e => "\"" + e + "\""))})";
}
