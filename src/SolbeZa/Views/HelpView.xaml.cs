/*
 * Code-behind for the help page, which only loads its markup.
 */
using System.Windows.Controls;

namespace SolbeZa.Views;

public partial class HelpView : UserControl
{
    public HelpView() => InitializeComponent();
}
