using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using DeskKeeper.Core;

namespace DeskKeeper.App.ViewModels;

/// <summary>
/// The folders DeskKeeper watches, and how each one is tidied.
///
/// Every change writes the settings file at once. The file is the contract the
/// agent reads, and there is no "apply" step to forget - a rule either moved
/// into the file or it did not.
/// </summary>
public sealed class RulesViewModel : ObservableObject
{
    private readonly SettingsStore _store;
    private readonly Func<string?, string?> _pickFolder;
    private readonly Func<string, bool> _confirm;
    private FolderViewModel? _selectedFolder;
    private string? _message;

    public ObservableCollection<FolderViewModel> Folders { get; } = new();

    public RulesViewModel(SettingsStore store, Func<string?, string?> pickFolder, Func<string, bool> confirm)
    {
        _store = store;
        _pickFolder = pickFolder;
        _confirm = confirm;

        // A file we cannot read is not a reason to sit on a blank window: start
        // from the defaults, say why, and keep the good file on disk - Save
        // rewrites it only once the reader has something to show.
        try
        {
            // Only IO and access errors fall back to defaults; any other exception leaves the
            // constructor.
            Settings = store.Load();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Settings = DeskKeeperSettings.CreateDefault();
            Message = $"Couldn't read your saved settings, so the defaults are shown: {ex.Message}";
        }
        foreach (var folder in Settings.Folders)
            Folders.Add(new FolderViewModel(folder, this));

        // With no folders this is null, so HasSelectedFolder starts false.
        SelectedFolder = Folders.FirstOrDefault();

        // [Add folder..]: the common case is "put this folder under watch", so a
        // pick alone - with the both-tools defaults - is a complete answer.
        AddFolderCommand = new RelayCommand(() => AddFolder(_pickFolder(null)));
        RemoveFolderCommand = new RelayCommand(
            p => RemoveFolder((FolderViewModel)p!),
            p => p is FolderViewModel);
    }

    /// <summary>The settings changed and were written; the agent should re-read.</summary>
    public event Action? Changed;

    /// <summary>The model itself, before any view of it - mostly so tests can hand over a file.</summary>
    public DeskKeeperSettings Settings { get; }

    public ICommand AddFolderCommand { get; }
    public ICommand RemoveFolderCommand { get; }

    public FolderViewModel? SelectedFolder
    {
        get => _selectedFolder;
        // The derived flag is raised only when the selection really changed.
        set { if (SetProperty(ref _selectedFolder, value)) OnPropertyChanged(nameof(HasSelectedFolder)); }
    }
    public bool HasSelectedFolder => SelectedFolder != null;

    /// <summary>One plain line about the last thing the user did - a refusal or a failure - or null.</summary>
    public string? Message
    {
        get => _message;
        private set { if (SetProperty(ref _message, value)) OnPropertyChanged(nameof(HasMessage)); }
    }
    public bool HasMessage => !string.IsNullOrEmpty(Message);

    /// <summary>The folder picker, exposed so a rule's Browse button can reach it.</summary>
    internal Func<string?, string?> PickFolder => _pickFolder;

    public FolderViewModel? Find(string path)
    {
        var profile = Settings.FindFolder(path);
        // Each view wraps the very profile object held in Settings.Folders, so identity, not path
        // text, links a profile to its view.
        return profile == null ? null : Folders.FirstOrDefault(f => ReferenceEquals(f.Model, profile));
    }

    /// <summary>
    /// Watch <paramref name="path"/>. <paramref name="withCleanup"/> is on for a
    /// brand-new folder - the user is choosing something to keep tidy - and off
    /// for an existing root, whose own rules must not change on an incidental visit.
    /// </summary>
    public FolderViewModel? AddFolder(string? path, bool withCleanup = true)
    {
        // A cancelled pick or a blank path adds nothing and leaves the current message as it is.
        if (string.IsNullOrWhiteSpace(path)) return null;

        var existing = Find(path);
        // An already watched folder is just selected; its cleanup switches stay as they were and
        // nothing is saved.
        if (existing != null)
        {
            SelectedFolder = existing;
            return existing;
        }

        // Someone might point this at $Recycle.Bin or D:\Projects; a silent
        // refusal would be worse than one sentence.
        if (SafetyGuard.Default.CheckRootFolder(path) is { } reason)
        {
            Message = reason;
            return null;
        }

        var profile = FolderProfile.SortOnly(PathUtil.Normalize(path));
        profile.RemoveDuplicates = withCleanup;
        profile.RemoveOldInstallers = withCleanup;
        // The model and the view list both append at the end, so they keep the same order.
        Settings.Folders.Add(profile);

        var folder = new FolderViewModel(profile, this);
        Folders.Add(folder);
        SelectedFolder = folder;
        Save();
        return folder;
    }

    private void RemoveFolder(FolderViewModel folder)
    {
        // Declining the question changes nothing and writes nothing.
        if (!_confirm(
                $"Forget the settings for \"{folder.Name}\"?\n\n" +
                "Nothing in the folder itself is changed."))
            return;

        Settings.Folders.Remove(folder.Model);
        // The index is read before removal so the neighbour can be selected. With three folders,
        // removing index 2 selects index 1. Removing the only folder gives -1, and the selection
        // becomes null.
        var index = Folders.IndexOf(folder);
        Folders.Remove(folder);
        SelectedFolder = Folders.ElementAtOrDefault(Math.Min(index, Folders.Count - 1));
        Save();
    }

    internal void Save()
    {
        try
        {
            _store.Save(Settings);
            // A successful write clears an earlier load or save message.
            Message = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Message = $"Couldn't save your settings: {ex.Message}";
        }
        Changed?.Invoke();
    }
}
