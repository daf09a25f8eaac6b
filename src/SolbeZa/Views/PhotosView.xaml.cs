/*
 * Code-behind for the photos page that forwards each button to AppState, which holds the album and
 * full-photo state. Each loading of the page asks the active device for its albums again, without
 * awaiting the send.
 */
using System.Windows;
using System.Windows.Controls;
using SolbeZa.Core;
using SolbeZa.Core.WebSocket;

namespace SolbeZa.Views;

public partial class PhotosView : UserControl
{
    public PhotosView() => InitializeComponent();

    private void OnLoaded(object sender, RoutedEventArgs e)
        => _ = WebSocketServerManager.Instance.SendMessage("requestAlbums", null, deviceKey: AppState.Instance.ActiveDeviceKey);

    private void OnAlbumClick(object sender, RoutedEventArgs e)
    {
        // A click whose sender is not a Button bound to a PhotoAlbum does nothing.
        if ((sender as Button)?.DataContext is PhotoAlbum album)
            AppState.Instance.OpenAlbum(album.Id);
    }

    private void OnPhotoClick(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.DataContext is PhotoItem photo)
            AppState.Instance.RequestFullPhoto(photo.Id);
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => AppState.Instance.CloseAlbum();

    private void OnPreviousClick(object sender, RoutedEventArgs e) => AppState.Instance.OpenPreviousFullPhoto();

    private void OnNextClick(object sender, RoutedEventArgs e) => AppState.Instance.OpenNextFullPhoto();

    private void OnCloseClick(object sender, RoutedEventArgs e) => AppState.Instance.CloseFullPhoto();
}
