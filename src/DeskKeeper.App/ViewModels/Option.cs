namespace DeskKeeper.App.ViewModels;

/// <summary>
/// One entry in a combo box: what to show, and what it stands for. WPF binds to
/// a string, which is the wrong thing to store.
/// </summary>
public sealed record Option<T>(string Label, T Value);
