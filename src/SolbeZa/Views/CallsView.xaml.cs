/*
 * Code-behind for the calls page, which only loads its markup.
 */
using System.Windows.Controls;

namespace SolbeZa.Views;

public partial class CallsView : UserControl
{
    public CallsView() => InitializeComponent();
}
