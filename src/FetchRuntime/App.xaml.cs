/*
 * Adds a file logger in a folder under the temp directory before normal startup.
 */
using System;
using System.Windows;
using Brivonix.Utils;
using System.IO;

namespace FetchRuntime
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Logging setup failures are swallowed, so the application still starts without a log
            // file.
            try
            {
                var logDir = Path.Combine(Path.GetTempPath(), "corvalo");
                var logFile = Path.Combine(logDir, "fetchruntime.log");
                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }
                Log.AddLogger(new FileLogger(logFile));
            }
            catch (Exception)
            { }
            base.OnStartup(e);
        }
    }
}
