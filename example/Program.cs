using System;
using System.IO;
using System.Windows.Forms;

using Siemens.MC.Drives.Common.StartdriveIntegrityWatcher;

namespace Example
{
    /// <summary>
    /// Does the loading application's part: opens a main window, starts the watcher once the window is
    /// shown and ends the watch when the window closes.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            IIntegrityListenerService service = IntegrityListenerService.GetIntegrityListenerService();
            var mainWindow = new Form { Text = "Example host" };
            mainWindow.Shown += (sender, e) =>
            {
                service.Initialize(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IntegrityChecker.exe"));
                service.StartListener();
            };
            mainWindow.FormClosed += (sender, e) => service.Cleanup();
            Application.Run(mainWindow);
        }
    }
}
