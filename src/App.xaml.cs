namespace VoidLauncher;

public partial class App : System.Windows.Application
{
}
