using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace DorbeDex
{
    /// <summary>
    /// Applications inherent from SingleInstanceApp to prevent multiple instances being run.
    /// </summary>
    /// <returns>The currently running instance (if any)</returns>
    public class SingleInstanceApp
    {
        [DllImport("User32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);

        [DllImport("User32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        private const int SW_SHOWNORMAL = 1;

        /// <summary>
        /// Determines whether a process is already running.
        /// </summary>
        /// <returns>The running process</returns>
        public static Process RunningInstance()
        {
            Process current = Process.GetCurrentProcess();
            Process[] processes = Process.GetProcessesByName(current.ProcessName);

            // Compare executable paths 
            // -> check all running processes avoids the PID-Bug when the startup of the app is tooked a bit longer            

            string strExecutingAssemblyPath = Assembly.GetExecutingAssembly().Location.Replace("/", "\\");
            // Matching both the process name and the full executable path, not the PID, means a
            // copy of the same program started from another folder is not treated as this
            // instance.
            foreach (Process process in processes)
                if (process.Id != current.Id && strExecutingAssemblyPath == process.MainModule.FileName)
                    return process;

            return null;
        }

        /// <summary>
        /// Determines what to do if an instance is already running
        /// </summary>
        /// <param name="instance">The currently running instance</param>
        public static void HandleRunningInstance(Process instance)
        {
            if (instance != null)
            {
                // SW_SHOWNORMAL restores a minimized window before it is brought to the front.
                // MainWindowHandle is zero while the other process has no main window yet.
                ShowWindowAsync(instance.MainWindowHandle, SW_SHOWNORMAL);
                SetForegroundWindow(instance.MainWindowHandle);
            }
        }
    }
}
