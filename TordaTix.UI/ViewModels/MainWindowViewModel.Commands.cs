using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;
using TordaTix.Abstractions.Models;
using TordaTix.Core.Settings;
using TordaTix.UI.Services;

namespace TordaTix.UI.ViewModels;

public partial class MainWindowViewModel
{
    private string? _editingProfileId;
    private string? _pendingDeleteProfileId;
    private bool _isAddingProfile;

    public bool HasProFeatures => _licenseSnapshot.IsProActive;

    public bool HasAutoCalibrationAccess => HasProFeatures;

    public bool CanActivateLicense => !IsLicenseActivationBusy && !string.IsNullOrWhiteSpace(LicenseKeyInput);

    public bool HasLicenseStatusMessage => !string.IsNullOrWhiteSpace(LicenseStatusMessage);

    public string UpgradeActivationButtonLabel => IsLicenseActivationBusy ? Text("LicenseActivating") : Text("LicenseActivate");

    public bool IsLicenseActivationFormVisible => !HasProFeatures || IsLicenseActivationBusy;

    public bool IsLicenseActivatedSummaryVisible => HasProFeatures && !IsLicenseActivationBusy;

    public string UpgradeDialogTitle => Text("UpgradeDialogTitle");

    public string UpgradeDialogBody => Text("UpgradeDialogBody");

    public string LicenseActivatedSummaryText => string.Format(UiCulture, Text("LicenseActivatedFormat"), ActiveLicenseKeyPrefix);

    /// <summary>
    /// Reads the licence as the licence service holds it. The design-time constructor runs this
    /// before any service is set, which leaves the empty licence.
    /// </summary>
    private void InitializeLicenseState()
    {
        _licenseSnapshot = _licenseStateService?.GetCurrent() ?? LicenseStateSnapshot.Empty;
        ActiveLicenseKeyPrefix = _licenseSnapshot.KeyPrefix ?? string.Empty;
        InitializePremiumState();
    }

    /// <summary>
    /// Spreads the licence to everything it locks: the Pro flag, the locked details and automatic
    /// modes, and the profile rows.
    /// </summary>
    private void InitializePremiumState()
    {
        IsProVersionEnabled = HasProFeatures;
        OnPropertyChanged(nameof(HasProFeatures));
        OnPropertyChanged(nameof(HasAutoCalibrationAccess));
        OnPropertyChanged(nameof(HasDiagnosticsDetailsAccess));
        OnPropertyChanged(nameof(IsDiagnosticsDetailsLocked));
        OnPropertyChanged(nameof(IsLicenseActivationFormVisible));
        OnPropertyChanged(nameof(IsLicenseActivatedSummaryVisible));
        OnPropertyChanged(nameof(LicenseActivatedSummaryText));
        LoadProfilesSnapshot();
    }

    /// <summary>
    /// Returns true when the feature is locked; the upgrade panel is then opened instead.
    /// </summary>
    private bool TryOpenUpgradeForLockedFeature(bool hasAccess)
    {
        if (hasAccess)
        {
            return false;
        }

        OverlayDialogMode = OverlayDialogKind.Upgrade;
        return true;
    }

    /// <summary>
    /// Sends the key to the licence server. Only a granted token goes on to the licence service,
    /// which alone decides whether Pro is on; a refusal shows the server's message.
    /// </summary>
    [RelayCommand]
    private async Task ActivateLicenseAsync()
    {
        if (!CanActivateLicense)
        {
            return;
        }

        if (_licenseActivationClient is null || _licenseStateService is null || _deviceFingerprintService is null)
        {
            LicenseStatusMessage = Text("LicenseActivationFailed");
            return;
        }

        IsLicenseActivationBusy = true;
        LicenseStatusMessage = string.Empty;
        try
        {
            var request = new LicenseActivationRequest(
                LicenseKeyInput.Trim(),
                _deviceFingerprintService.GetDeviceHash(),
                _deviceFingerprintService.GetDeviceName(),
                _deviceFingerprintService.GetSystemLanguage());
            var result = await _licenseActivationClient.ActivateAsync(request);
            if (!result.IsSuccess || string.IsNullOrWhiteSpace(result.SerializedToken))
            {
                LicenseStatusMessage = string.IsNullOrWhiteSpace(result.Message) ? Text("LicenseActivationFailed") : result.Message;
                return;
            }

            _licenseSnapshot = _licenseStateService.ApplyToken(result.SerializedToken);
            ActiveLicenseKeyPrefix = _licenseSnapshot.KeyPrefix ?? string.Empty;
            if (!_licenseSnapshot.IsProActive)
            {
                LicenseStatusMessage = Text("LicenseActivationFailed");
            }
            else
            {
                LicenseKeyInput = string.Empty;
            }
        }
        catch (Exception exception)
        {
            LicenseStatusMessage = exception.Message;
        }
        finally
        {
            IsLicenseActivationBusy = false;
        }

        InitializePremiumState();
        RestoreAutomaticCalibrations(null);
    }

    [RelayCommand]
    private void SelectLeftButton()
    {
        SelectedButtonKind = MouseButton.Left;
    }

    [RelayCommand]
    private void SelectWheelButton()
    {
        SelectedButtonKind = MouseButton.Wheel;
    }

    [RelayCommand]
    private void SelectRightButton()
    {
        SelectedButtonKind = MouseButton.Right;
    }

    [RelayCommand]
    private void OpenSettings()
    {
        SettingsChangeMessage = string.Empty;
        OverlayDialogMode = OverlayDialogKind.Settings;
    }

    [RelayCommand]
    private void OpenInstruction()
    {
        OverlayDialogMode = OverlayDialogKind.Instruction;
    }

    [RelayCommand]
    private void OpenUpgrade()
    {
        OverlayDialogMode = OverlayDialogKind.Upgrade;
    }

    [RelayCommand]
    private void CloseOverlay()
    {
        OverlayDialogMode = OverlayDialogKind.None;
    }

    [RelayCommand]
    private void ToggleTheme()
    {
        IsDarkTheme = !IsDarkTheme;
        ShowSettingsChangeMessage("SettingsFeedbackThemeChanged");
    }

    [RelayCommand]
    private void SelectDarkTheme()
    {
        if (!IsDarkTheme)
        {
            ToggleTheme();
        }
    }

    [RelayCommand]
    private void SelectLightTheme()
    {
        if (IsDarkTheme)
        {
            ToggleTheme();
        }
    }

    [RelayCommand]
    private void PlaceInformationPanelRight()
    {
        InformationPanelPlacement = InformationPanelPlacementMode.Right;
    }

    [RelayCommand]
    private void PlaceInformationPanelBottom()
    {
        InformationPanelPlacement = InformationPanelPlacementMode.Bottom;
    }

    [RelayCommand]
    private void HideInformationPanel()
    {
        InformationPanelPlacement = InformationPanelPlacementMode.Hidden;
    }

    /// <summary>
    /// Brings the hidden panel back where it was last shown.
    /// </summary>
    [RelayCommand]
    private void RestoreInformationPanel()
    {
        InformationPanelPlacement = _lastVisibleInformationPanelPlacement;
    }

    [RelayCommand]
    private async Task CopySelectedLogAsync(TopLevel? owner)
    {
        if (owner?.Clipboard is { } clipboard && CanCopySelectedLogTab)
        {
            await clipboard.SetTextAsync(BuildSelectedLogText());
        }
    }

    [RelayCommand]
    private async Task CopyAnalyticsMetricsAsync(TopLevel? owner)
    {
        if (owner?.Clipboard is { } clipboard)
        {
            await clipboard.SetTextAsync(BuildAnalyticsMetricsText());
        }
    }

    /// <summary>
    /// Writes the current settings to a file the user picks; the owner window hosts the picker.
    /// </summary>
    [RelayCommand]
    private async Task ExportSettingsAsync(Window? owner)
    {
        if (owner is null || _settingsService is null)
        {
            return;
        }

        ShowSettingsTransferResult(await _settingsTransferTool.ExportAsync(owner, _settingsService.GetCurrent()), "SettingsExported");
    }

    /// <summary>
    /// Reads settings from a file the user picks and makes them the current settings.
    /// </summary>
    [RelayCommand]
    private async Task ImportSettingsAsync(Window? owner)
    {
        if (owner is null || _settingsService is null)
        {
            return;
        }

        var result = await _settingsTransferTool.ImportAsync(owner);
        if (result is { IsSuccess: true, Settings: { } imported })
        {
            var applied = _settingsService.Update(imported);
            LoadSettingsSnapshot(applied);
            RestoreAutomaticCalibrations(applied);
        }

        ShowSettingsTransferResult(result, "SettingsImported");
    }

    private void ShowSettingsTransferResult(SettingsTransferResult result, string successKey)
    {
        if (!result.IsCancelled)
        {
            ShowSettingsChangeMessage(result.IsSuccess ? successKey : "SettingsTransferFailed");
        }
    }

    /// <summary>
    /// Builds the profile rows again from the profiles service and the editing state. Without Pro
    /// only the active profile is usable and the add row is locked.
    /// </summary>
    private void LoadProfilesSnapshot()
    {
        ProfileOptions.Clear();
        if (_profilesService is null)
        {
            SelectedProfileOption = null;
            return;
        }

        var profiles = _profilesService.GetProfiles();
        var activeProfileId = _profilesService.GetActiveProfile().Id;
        foreach (var profile in profiles)
        {
            var isActive = profile.Id == activeProfileId;
            var isLocked = !HasProFeatures && !isActive;
            ProfileOptions.Add(new ProfileOptionViewModel(
                profile.Id,
                profile.Name,
                profile.Name,
                isActive,
                false,
                isLocked,
                profile.Id == _editingProfileId,
                profile.Id == _pendingDeleteProfileId,
                !isLocked && !isActive,
                false));
        }

        ProfileOptions.Add(_isAddingProfile
            ? new ProfileOptionViewModel(string.Empty, string.Empty, SettingsValidator.BuildDefaultProfileName(SelectedLanguageCode, profiles.Count + 1),
                false, false, false, true, false, false, true)
            : new ProfileOptionViewModel(string.Empty, Text("AddProfile"), string.Empty,
                false, true, !HasProFeatures, false, false, false, false));
        SelectedProfileOption = ProfileOptions.FirstOrDefault(option => option.IsSelected);
    }

    /// <summary>
    /// Makes a profile the active one and loads its settings; the add row starts a new profile and
    /// a locked row opens the upgrade panel.
    /// </summary>
    [RelayCommand]
    private void SelectProfile(ProfileOptionViewModel? option)
    {
        if (option is null || _profilesService is null)
        {
            return;
        }

        if (option.IsAddAction)
        {
            AddProfile();
            return;
        }

        if (option.IsSelected || TryOpenUpgradeForLockedFeature(!option.IsLocked))
        {
            return;
        }

        if (_profilesService.TrySelectProfile(option.Id, out var settings))
        {
            LoadSettingsSnapshot(settings);
            RestoreAutomaticCalibrations(settings);
        }

        CancelProfileEdit();
    }

    [RelayCommand]
    private void AddProfile()
    {
        if (TryOpenUpgradeForLockedFeature(HasProFeatures))
        {
            return;
        }

        _isAddingProfile = true;
        _editingProfileId = null;
        _pendingDeleteProfileId = null;
        LoadProfilesSnapshot();
    }

    [RelayCommand]
    private void RenameProfile(ProfileOptionViewModel? option)
    {
        if (option is null || option.IsAddAction || TryOpenUpgradeForLockedFeature(!option.IsLocked))
        {
            return;
        }

        _isAddingProfile = false;
        _editingProfileId = option.Id;
        _pendingDeleteProfileId = null;
        LoadProfilesSnapshot();
    }

    /// <summary>
    /// Saves the edited row's name: a new profile is created from the current settings, an
    /// existing one renamed. A blank or taken name leaves the row open.
    /// </summary>
    [RelayCommand]
    private void SaveProfile(ProfileOptionViewModel? option)
    {
        if (option is null || _profilesService is null || _settingsService is null)
        {
            return;
        }

        if (option.IsNewProfile && TryOpenUpgradeForLockedFeature(HasProFeatures))
        {
            return;
        }

        var isSaved = option.IsNewProfile
            ? _profilesService.TryCreateProfile(option.DraftName, _settingsService.GetCurrent(), out _)
            : _profilesService.TryRenameProfile(option.Id, option.DraftName, out _);
        if (isSaved)
        {
            CancelProfileEdit();
        }
    }

    [RelayCommand]
    private void DeleteProfile(ProfileOptionViewModel? option)
    {
        if (option is null || option.IsAddAction)
        {
            return;
        }

        _isAddingProfile = false;
        _editingProfileId = null;
        _pendingDeleteProfileId = option.Id;
        LoadProfilesSnapshot();
    }

    /// <summary>
    /// Deletes the profile after its confirmation. The service keeps the last profile, and a
    /// deleted active profile hands over to the first remaining one, whose settings are loaded.
    /// </summary>
    [RelayCommand]
    private void ConfirmDeleteProfile(ProfileOptionViewModel? option)
    {
        if (option is null || _profilesService is null)
        {
            return;
        }

        if (_profilesService.TryDeleteProfile(option.Id, out var settings))
        {
            LoadSettingsSnapshot(settings);
            RestoreAutomaticCalibrations(settings);
        }

        CancelProfileEdit();
    }

    [RelayCommand]
    private void CancelProfileEdit()
    {
        _isAddingProfile = false;
        _editingProfileId = null;
        _pendingDeleteProfileId = null;
        LoadProfilesSnapshot();
    }
}
