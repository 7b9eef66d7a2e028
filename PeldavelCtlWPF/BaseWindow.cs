using System.Windows;

namespace PeldavelCtlWPF
{
    /// <summary>
    /// The window that the application's windows derive from.
    /// </summary>
    public class BaseWindow : Window
    {
    }
}
