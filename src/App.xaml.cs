/*
 * Opens the main frame, hides its video tree when any argument is "/notree", then selects the
 * first video matching the first other argument, or "" when there is none.
 */
using System.Linq;
using System.Windows;

namespace VideoBrowser
{
    /// <summary>
    /// Starts the program: VideoBrowser.exe [videoId] [/notree]
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            ApplicationFrame frame = new ApplicationFrame();
            frame.Show();
            if ( e.Args.Contains("/notree") )
                frame.HideVideoTree();
            frame.SelectFirstMatchingVideo( e.Args.FirstOrDefault(arg => arg != "/notree") ?? "" );
        }
    }
}
