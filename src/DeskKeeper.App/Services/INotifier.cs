namespace DeskKeeper.App.Services;

/// <summary>Shows a short notice; clicking it runs <c>onClick</c>.</summary>
public interface INotifier
{
    void Notify(string title, string text, Action? onClick = null);
}
