using System;
using System.Windows.Forms;
using System.Security.Principal;

namespace DorbeDex
{
    /// <summary>
    /// Main executable class.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Ensure only one instance of the application can be run
            System.Diagnostics.Process instance = SingleInstanceApp.RunningInstance();
            // Only the first copy opens the main form. A later launch exits after bringing the
            // running window forward, so two copies never run their own timers and settings side
            // by side.
            if (instance == null)
            {
                // Standard Windows Forms goodies
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
            else
            {
                // If an instance is already running, bring it to the front
                SingleInstanceApp.HandleRunningInstance(instance);
            }
        }
    }
}
