/*
 * Parses in two stages. One of three sentence patterns, tried in order, fixes the action and
 * yields the subject words. The subject is then searched in turn for an age, a name fragment, a
 * document kind and a file type, and each part found is cut out before the next search. A line
 * fitting no pattern, or whose subject yields none of the four, gets a message and no rule.
 */
using System.Text.RegularExpressions;

namespace DeskKeeper.Core;

/// <summary>
/// Reads one line of plain English into a <see cref="FileRule"/>: what to do (move to
/// a folder, leave alone, quarantine) and which files (a document kind, a file type,
/// part of the name, an age). Only what a FileRule can hold is understood.
/// </summary>
public static partial class InstructionParser
{
    public static IReadOnlyList<string> Examples { get; } =
    [
        "Move invoices to Bills",
        "Move images with screenshot in the name to Screenshots",
        "Quarantine installers older than 2 weeks",
        "Leave files with keep in the name alone",
        "Move videos older than 3 months to Old videos",
    ];

    private const string Help = "Start with Move, Leave or Quarantine, for example: ";

    public static ParsedInstruction Parse(string text)
    {
        // Drops a closing full stop or exclamation mark and any space before it, so "to Bills."
        // gives Bills.
        var line = (text ?? "").Trim().TrimEnd('.', '!').Trim();
        string subject;
        var rule = new FileRule();
        // Tried first, so "Move installers to quarantine" becomes a quarantine rule, not a move
        // into a folder named quarantine.
        if (MoveTo().Match(line) is { Success: true } move)
        {
            subject = move.Groups[1].Value;
            var destination = move.Groups[2].Value.Trim().Trim('"', '\'');
            if (Quarantined().IsMatch(destination)) rule.Action = RuleAction.MoveToQuarantine;
            else (rule.Action, rule.MoveTo) = (RuleAction.MoveTo, destination);
        }
        else if (LeaveAlone().Match(line) is { Success: true } leave) (subject, rule.Action) = (leave.Groups["s"].Value, RuleAction.LeaveAlone);
        else if (QuarantineThem().Match(line) is { Success: true } quarantine) (subject, rule.Action) = (quarantine.Groups[1].Value, RuleAction.MoveToQuarantine);
        else return new ParsedInstruction(null, "I couldn't read that as a rule. " + Help + Examples[0]);

        if (Age().Match(subject) is { Success: true } age)
        {
            var unit = age.Groups[2].Value.ToLowerInvariant();
            // The pattern allows at most five digits, so the largest value, 99999 years, is
            // 36,499,635 days and fits an int; "2 weeks" gives 14.
            rule.OlderThanDays = int.Parse(age.Groups[1].Value) * (unit.StartsWith("week") ? 7 : unit.StartsWith("month") ? 30 : unit.StartsWith("year") ? 365 : 1);
            subject = subject.Remove(age.Index, age.Length);
        }
        if (NamePart().Match(subject) is { Success: true } name)
        {
            rule.NameContains = name.Groups[1].Value;
            subject = subject.Remove(name.Index, name.Length);
        }
        foreach (var kind in DocumentKinds.All)
        {
            // Takes the text after the first space of WithArticle; with no space, IndexOf gives -1
            // and all of it is kept.
            var article = kind.WithArticle[(kind.WithArticle.IndexOf(' ') + 1)..];
            if (Word(subject, kind.FolderName, article, kind.Name) is not { } found) continue;
            rule.ContentKind = kind.Name;
            // Every occurrence is replaced, so the kind's words aren't searched again as a file
            // type.
            subject = subject.Replace(found, " ");
            break;
        }
        // The catch-all Other is never chosen; singulars match by trimming the trailing s from the
        // category name.
        rule.FileType = FileCategories.Names.FirstOrDefault(n => n != FileCategories.Other && Word(subject, n, n.TrimEnd('s')) is not null);

        // An action alone would match every file, so such a rule is refused.
        if (rule.ContentKind is null && rule.FileType is null && rule.NameContains is null && rule.OlderThanDays is null)
            return new ParsedInstruction(null, "I couldn't tell which files you mean. Name a kind of document (invoices), a file type (images), part of the name or an age (older than 30 days).");
        return new ParsedInstruction(rule, $"Understood: {rule.Describe()}.");
    }

    /// <summary>The first of <paramref name="terms"/> that stands as a whole word (plural or not) in <paramref name="text"/>.</summary>
    private static string? Word(string text, params string[] terms) => terms
        .Select(t => Regex.Match(text, @"(?<![\p{L}\p{N}])" + Regex.Escape(t).Replace(@"\ ", @"\s+") + @"s?(?![\p{L}\p{N}])", RegexOptions.IgnoreCase))
        .FirstOrDefault(m => m.Success)?.Value;

    /// <summary>
    /// The lazy subject ends at the first " to " or " into ": "Move notes to do to Archive" moves
    /// notes to "do to Archive".
    /// </summary>
    [GeneratedRegex(@"^(?:move|put)\s+(.+?)\s+(?:in)?to\s+(.+)$", RegexOptions.IgnoreCase)] private static partial Regex MoveTo();
    [GeneratedRegex(@"^(?:the\s+)?quarantine$", RegexOptions.IgnoreCase)] private static partial Regex Quarantined();
    [GeneratedRegex(@"^(?:leave\s+(?<s>.+?)\s+alone|(?:don'?t|never)\s+touch\s+(?<s>.+))$", RegexOptions.IgnoreCase)] private static partial Regex LeaveAlone();
    [GeneratedRegex(@"^quarantine\s+(.+)$", RegexOptions.IgnoreCase)] private static partial Regex QuarantineThem();
    [GeneratedRegex(@"older\s+than\s+(\d{1,5})\s+(days?|weeks?|months?|years?)", RegexOptions.IgnoreCase)] private static partial Regex Age();
    /// <summary>
    /// Quotes around the fragment are optional and kept out of it: "with 'keep' in the name" gives
    /// keep.
    /// </summary>
    [GeneratedRegex(@"(?:with|containing)\s+[""']?(.+?)[""']?\s+in\s+(?:the|its|their)\s+(?:file\s*)?name", RegexOptions.IgnoreCase)] private static partial Regex NamePart();
}
