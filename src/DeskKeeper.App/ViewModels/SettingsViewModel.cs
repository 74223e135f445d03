/*
 * Backs the Settings tab with the licence and update services. Licence changes and finished update
 * downloads arrive as events and update the bound properties. Each command hands its work to a
 * service and shows what comes back.
 */
using System.Diagnostics;
using System.Windows.Input;
using DeskKeeper.App.Services;
using DeskKeeper.Core;

namespace DeskKeeper.App.ViewModels;

/// <summary>The Settings tab: the licence and updates.</summary>
public sealed class SettingsViewModel : ObservableObject
{
    private readonly LicenseService _license;
    private readonly UpdateService _updates;
    private string? _licenseMessage;
    private string _updateStatus = "";
    private bool _isUpdateReady;

    public SettingsViewModel(RulesViewModel rules, LicenseService license, UpdateService updates, Func<string, bool> confirm)
    {
        _license = license;
        _updates = updates;
        // An empty property name marks every property changed, so IsPro, LicenseSummary and
        // LicensedKey are read again.
        license.Changed += _ => OnPropertyChanged(string.Empty);
        updates.UpdateReady += version =>
        {
            // Matches the text CheckAsync returns, so a download finished by the startup check
            // reads the same as one the user asked for.
            UpdateStatus = $"Version {version} is downloaded and installs when Desk Keeper restarts.";
            IsUpdateReady = true;
        };

        // Offered only on the Free plan; the service's reply, success or error, becomes the
        // message.
        ActivateCommand = new RelayCommand(async () => LicenseMessage = await _license.ActivateAsync(LicenseKeyText, Email), () => !IsPro);
        RemoveLicenseCommand = new RelayCommand(() =>
        {
            // On No nothing changes and the last message stays.
            if (confirm("Remove the Pro key from this computer? Desk Keeper goes back to the Free plan; your folders' settings stay saved."))
            {
                _license.Remove();
                LicenseMessage = null;
            }
        }, () => IsPro);
        BuyCommand = new RelayCommand(() => OpenWebsite(ProductInfo.BuyUrl));
        CheckForUpdatesCommand = new RelayCommand(async () => UpdateStatus = await _updates.CheckAsync());
        // Enabled only once UpdateReady has fired in this session.
        RestartToUpdateCommand = new RelayCommand(_updates.RestartToUpdate, () => IsUpdateReady);
    }

    public bool IsPro => _license.State.Edition == Edition.Pro;
    public string LicenseSummary => _license.State.Summary ?? "";
    public string? LicensedKey => _license.State.Key;

    /// <summary>
    /// Plain properties the form writes into; they raise no change notice and are read when
    /// Activate runs.
    /// </summary>
    public string? LicenseKeyText { get; set; }
    public string? Email { get; set; }

    public string? LicenseMessage { get => _licenseMessage; private set => SetProperty(ref _licenseMessage, value); }

    public string UpdateStatus { get => _updateStatus; private set => SetProperty(ref _updateStatus, value); }
    public bool IsUpdateReady { get => _isUpdateReady; private set => SetProperty(ref _isUpdateReady, value); }

    public ICommand ActivateCommand { get; }
    public ICommand RemoveLicenseCommand { get; }
    public ICommand BuyCommand { get; }
    public ICommand CheckForUpdatesCommand { get; }
    public ICommand RestartToUpdateCommand { get; }

    /// <summary>Opens a page in the default browser.</summary>
    public static void OpenWebsite(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}
