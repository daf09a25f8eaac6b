using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace SolbeZa.Views;

/// <summary>
/// Image source for a local file path that may be rewritten later: read fully into memory,
/// so the file is not locked and a changed file is not served from WPF's image cache.
/// </summary>
public sealed class FileImage : IValueConverter
{
    /// <summary>
    /// OnLoad decodes the whole stream during EndInit, so the caller may dispose it right after;
    /// Freeze lets the image be used from other threads.
    /// </summary>
    public static BitmapImage Load(Stream stream)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        try
        {
            // Non-string values and missing files yield no image.
            if (value is not string path || !File.Exists(path)) return null;
            using var stream = File.OpenRead(path);
            return Load(stream);
        }
        catch (Exception) { return null; } // still being written; the next PropertyChanged retries
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
