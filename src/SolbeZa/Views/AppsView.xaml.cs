using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SolbeZa.Core;
using SolbeZa.Models;

namespace SolbeZa.Views;

public partial class AppsView : UserControl
{
    public AppsView() => InitializeComponent();

    // The box keeps showing Listening: the phone's answer changes it, not the click.
    private void OnToggleClick(object sender, RoutedEventArgs e)
    {
        var box = (CheckBox)sender;
        // Only app rows trigger a toggle; the box is re-synced to its binding either way.
        if (box.DataContext is AndroidApp app)
            AppState.Instance.ToggleAppNotifications(app);
        box.GetBindingExpression(ToggleButton.IsCheckedProperty)?.UpdateTarget();
    }
}
