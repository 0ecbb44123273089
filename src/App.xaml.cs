using System.Windows;

namespace HTControl
{
    /// <summary>
    /// The application; StartupUri opens the main window, which makes the AppViewModel.
    /// </summary>
    public partial class App : Application
    {
    }
}
