using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DeskKeeper.App.ViewModels;

/// <summary>
/// The small amount of MVVM plumbing the screens need. Deliberately no
/// toolkit: DeskKeeper has two screens, and a source generator and a framework
/// dependency are heavier tools than INotifyPropertyChanged.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>Set a backing field and notify, but only when it actually changed.</summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // A null replaced by null, or an equal value, raises nothing. Returning false lets callers
        // skip notifying dependent properties.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        // The field is assigned first, so handlers that read the property see the new value.
        OnPropertyChanged(name);
        return true;
    }
}
