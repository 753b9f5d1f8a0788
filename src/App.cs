namespace TrimViewer;

public partial class App : System.Windows.Application
{
}
