using System.IO;
using System.Windows;
using System.Windows.Controls;
using QRCoder;
using SolbeZa.Core;

namespace SolbeZa.Views;

public partial class QrView : UserControl
{
    public QrView() => InitializeComponent();

    // Rebuilt on every showing: the PC name or the address may have changed.
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var link = AppState.Instance.BuildQrDeeplink();
        LinkText.Text = link;
        // QR with error-correction level M at 10 pixels per module. The PNG bytes reach
        // FileImage.Load as a stream.
        QrImage.Source = FileImage.Load(new MemoryStream(PngByteQRCodeHelper.GetQRCode(link, QRCodeGenerator.ECCLevel.M, 10)));
    }
}
