/*
 * Popup that edits settings. It shows the current debug flag, and on save it writes the flag into
 * the SettingsData object it was given, persists it, reapplies server certificate validation and
 * exposes that same object as Result. Closing without saving leaves Result null.
 */
using ValbeTo.Common;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace ValbeTo.Pages;

public partial class SettingsPopup : Popup
{
    private readonly SettingsManager _settingsManager;
    private readonly SettingsData _currentSettings;

    public SettingsData Result { get; private set; }

    public SettingsPopup(SettingsData currentSettings)
    {
        InitializeComponent();

        _settingsManager = new SettingsManager();
        _currentSettings = currentSettings;

        DebugModeCheckBox.IsChecked = currentSettings.DebugMode;
    }

    private async void OnSaveClicked(object sender, EventArgs e)
    {
        // This changes the caller's own object, so the caller sees the new value even if it
        // ignores Result.
        _currentSettings.DebugMode = DebugModeCheckBox.IsChecked;

        await _settingsManager.UpdateSettingsAsync(_currentSettings);

        // Apply SSL setting globally
        ServerCertValidationHelper.ApplyServerCertValidationBasedOnSettings(_currentSettings);

        Result = _currentSettings;

        await CloseAsync();
    }

    private async void OnCloseClicked(object sender, EventArgs e)
    {
        await CloseAsync();
    }
}
