/*
 * Runs the monitor as a tray application with no main window. Main builds the tray icon and its
 * menu, then checks the print service once at start and again every 30 seconds on a Windows Forms
 * timer. The message loop runs until Exit is chosen.
 */
using System;
using System.Windows.Forms;
using APSClientMonitor.ClientMonitorImplementation;

namespace APSClientMonitor
{
    internal static class Program
    {
        /// <summary>
        /// The tray icon with its menu; it shows whether the print service answers.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            var configManagement = new ConfigManagement();
            var status = new APSStatus();
            var notifyIcon = new NotifyIcon { Visible = true, ContextMenuStrip = new ContextMenuStrip() };
            // Both entries pass their own menu text to SetMenuAction, so these titles are what
            // that method receives.
            foreach (string title in new[] { "Open Default PDF Directory", "Change Default PDF Directory" })
                notifyIcon.ContextMenuStrip.Items.Add(title, null, (sender, e) => configManagement.SetMenuAction(((ToolStripItem)sender).Text));
            notifyIcon.ContextMenuStrip.Items.Add("Exit", null, (sender, e) => { notifyIcon.Visible = false; Application.Exit(); });
            status.GetAPSStatus("ATLASPrintService", notifyIcon);
            var timer = new Timer { Interval = 30000, Enabled = true };
            timer.Tick += (sender, e) => status.GetAPSStatus("ATLASPrintService", notifyIcon);
            Application.Run();
        }
    }
}
