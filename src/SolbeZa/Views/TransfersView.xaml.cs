using System.Windows;
using System.Windows.Controls;
using SolbeZa.Core;
using SolbeZa.Core.Util;
using SolbeZa.Core.WebSocket;
using SolbeZa.Models;

namespace SolbeZa.Views;

/// <summary>
/// The phone's files. The selected file is the one Rename, Download and Delete act on;
/// NameBox holds the name for Rename and New folder.
/// </summary>
public partial class TransfersView : UserControl
{
    public TransfersView() => InitializeComponent();

    private static AppState State => AppState.Instance;

    private FileItem? Selected => FileList.SelectedItem as FileItem;

    private string NewName => NameBox.Text.Trim();

    /// <summary>
    /// Fire-and-forget: the task is discarded, so a failed send is never seen here. Every request
    /// goes to the active device.
    /// </summary>
    private static void Send(string type, object? data = null)
        => _ = WebSocketServerManager.Instance.SendMessage(type, data, deviceKey: State.ActiveDeviceKey);

    private static void OpenFolder(string path) => Send("requestFileList", new { path });

    private void OnLoaded(object sender, RoutedEventArgs e) => Send("requestStorageList");

    private void OnVolumeClick(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.DataContext is StorageVolume volume)
            OpenFolder(volume.Path);
    }

    private void OnFileDoubleClick(object sender, RoutedEventArgs e)
    {
        if (Selected is { IsDirectory: true } folder)
            OpenFolder(folder.Path);
    }

    /// <summary>
    /// Trailing slashes are trimmed before cutting. "/storage/emulated/0/DCIM/" opens
    /// "/storage/emulated/0", "/DCIM" opens "/", and a null or empty path does nothing.
    /// </summary>
    private void OnUpClick(object sender, RoutedEventArgs e)
    {
        var path = State.CurrentFilePath?.TrimEnd('/');
        if (string.IsNullOrEmpty(path)) return;
        var cut = path.LastIndexOf('/');
        OpenFolder(cut > 0 ? path[..cut] : "/");
    }

    private void OnFileSelected(object sender, SelectionChangedEventArgs e)
    {
        // Selecting a file fills NameBox, so Rename starts from its current name. Clearing the
        // selection keeps the old text.
        if (Selected is { } file)
            NameBox.Text = file.Name;
    }

    private void OnNewFolderClick(object sender, RoutedEventArgs e)
    {
        // A null current path makes this "/" plus the name.
        if (NewName.Length > 0)
            State.RequestCreateFolder(State.CurrentFilePath?.TrimEnd('/') + "/" + NewName);
    }

    private void OnRenameClick(object sender, RoutedEventArgs e)
    {
        // Only the bare name is sent. An empty or unchanged name sends nothing.
        if (Selected is { } file && NewName.Length > 0 && NewName != file.Name)
            State.RequestRenameFile(file.Path, NewName);
    }

    private void OnDownloadClick(object sender, RoutedEventArgs e)
    {
        if (Selected is { } file)
            State.DownloadFile(file.Path);
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        if (Selected is { } file && MessageBox.Show($"Delete \"{file.Name}\" from the phone?", "Delete",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            State.RequestDeleteFile(file.Path);
    }

    private void OnUploadClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Upload to the phone" };
        if (dialog.ShowDialog() == true)
            _ = FileTransferManager.Instance.UploadFile(dialog.FileName, State.CurrentFilePath, State.ActiveDeviceKey);
    }
}
