namespace DeskKeeper.Core;

/// <summary>The editor's reading of one line of plain English.</summary>
/// <param name="Rule">The action the line asked for. Null when the line could not be acted on.</param>
/// <param name="Message">What the editor shows beneath the box: what the line now means, or why it is not a rule.</param>
/// <remarks>
/// A line is either recognised (<see cref="Rule"/> set) or it is not — there is no "half understood" state.
/// </remarks>
public sealed record ParsedInstruction(FileRule? Rule, string Message)
{
    /// <summary>Whether this line produced a <see cref="Rule"/>.</summary>
    public bool Understood => Rule is not null;
}
