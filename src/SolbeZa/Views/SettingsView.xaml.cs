/*
 * Shows two stored settings, falling back to the machine name and the Downloads folder under the
 * user profile, and writes both back on Save. Clearing the photo cache calls both AppState and
 * PhotosCacheManager.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using SolbeZa.Core;
using SolbeZa.Core.Photos;

namespace SolbeZa.Views;

/// <summary>
/// The settings that the code reads: deviceName (AppState.BuildQrDeeplink) and
/// downloadFolderPath (where AppState saves downloads). A blank box restores the default.
/// </summary>
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        DeviceNameBox.Text = SettingsStore.Get("deviceName") ?? Environment.MachineName;
        DownloadFolderBox.Text = SettingsStore.Get("downloadFolderPath")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // Both keys are written on every save, even when unchanged. For example, "  Office PC " is
        // stored as "Office PC", and "   " is stored as null.
        SettingsStore.Set("deviceName", NullIfBlank(DeviceNameBox.Text));
        SettingsStore.Set("downloadFolderPath", NullIfBlank(DownloadFolderBox.Text));
        StatusText.Text = "Saved.";
    }

    private void OnClearPhotoCacheClick(object sender, RoutedEventArgs e)
    {
        AppState.Instance.ClearPhotoCache();
        PhotosCacheManager.Instance.ClearCache();
        StatusText.Text = "Photo cache cleared.";
    }

    private static string? NullIfBlank(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
