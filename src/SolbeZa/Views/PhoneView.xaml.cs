/*
 * Drives a phone-style preview with a clock and a wallpaper. The clock shows hours and minutes and
 * is re-read every 30 seconds, and the wallpaper is decoded from the shared app state's base64
 * string. The wallpaper is applied once at construction and decoded again each time that property
 * changes.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SolbeZa.Core;

namespace SolbeZa.Views;

public partial class PhoneView : UserControl
{
    private readonly AppState _state = AppState.Instance;
    private readonly DispatcherTimer _clockTimer;

    public PhoneView()
    {
        InitializeComponent();

        // At 30 seconds the displayed minute can lag the real one by up to half a minute. The
        // immediate call below keeps the text from starting blank.
        _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _clockTimer.Tick += (_, _) => UpdateClock();
        _clockTimer.Start();
        UpdateClock();

        _state.PropertyChanged += OnStateChanged;
        // The change event only covers later updates, so the current wallpaper is applied right
        // away.
        UpdateWallpaper(_state.WallpaperBase64);
    }

    private void UpdateClock()
    {
        TimeText.Text = DateTime.Now.ToString("HH:mm");
    }

    private void OnStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppState.WallpaperBase64))
        {
            // Only wallpaper changes matter here, and they are marshalled onto the UI thread
            // before touching the brush.
            Dispatcher.BeginInvoke(() => UpdateWallpaper(_state.WallpaperBase64));
        }
    }

    private void UpdateWallpaper(string? base64)
    {
        if (string.IsNullOrEmpty(base64))
        {
            WallpaperContainer.Visibility = System.Windows.Visibility.Collapsed;
            WallpaperBrush.ImageSource = null;
            return;
        }

        try
        {
            // Any prefix up to the first comma is dropped, so "data:image/png;base64,AAAA" becomes
            // "AAAA", and a string without a comma is used whole.
            var pureBase64 = base64.Contains(',') ? base64[(base64.IndexOf(',') + 1)..] : base64;
            var bytes = Convert.FromBase64String(pureBase64);
            var img = new BitmapImage();
            img.BeginInit();
            img.StreamSource = new MemoryStream(bytes);
            // OnLoad reads the whole stream during EndInit, so the bitmap does not depend on the
            // stream afterwards. Freeze then makes it immutable.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.EndInit();
            img.Freeze();
            WallpaperBrush.ImageSource = img;
            WallpaperContainer.Visibility = System.Windows.Visibility.Visible;
        }
        catch (Exception)
        {
            // Any decode or image error just hides the container, leaving the previous image on
            // the brush.
            WallpaperContainer.Visibility = System.Windows.Visibility.Collapsed;
            // Silently fail on invalid base64/image
        }
    }
}
