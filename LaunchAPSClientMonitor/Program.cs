/*
 * Starts the launcher by running a LaunchAPSClientMonitor form as the application's main window.
 */
using System;
using System.Windows.Forms;

namespace LaunchAPSClientMonitor
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.Run(new LaunchAPSClientMonitor());
        }
    }
}
