/*
 * Carries a file's text together with an optional document-kind match.
 */
namespace DeskKeeper.Core;

/// <summary>
/// Record equality compares both Text and Kind; Kind may be null.
/// </summary>
public sealed record FileContent(string Text, DocumentKindMatch? Kind);
