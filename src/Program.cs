using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace LorviLix.Launcher
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            // The launcher lives in the client folder: launcher.ini, the updates and the restart
            // after a self-update all use that folder, whatever the working directory is.
            LauncherConfig config = LauncherConfig.Load(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            Application.Run(new LauncherForm(config));
        }
    }
}
