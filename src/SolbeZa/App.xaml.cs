namespace SolbeZa;

public partial class App : System.Windows.Application
{
}
