using System.Windows;

namespace IconDockWpf
{
    public partial class App : Application
    {
    }
}
