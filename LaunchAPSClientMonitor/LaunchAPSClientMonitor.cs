/*
 * Polls a status file under the common application data folder once a minute through the timer.
 * When the file reads exactly "Updated", it launches APSClientMonitor.exe from a Base64-encoded
 * folder given on the command line, then ends this process. The form stays hidden throughout.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Text;

namespace LaunchAPSClientMonitor
{
    public partial class LaunchAPSClientMonitor : Form
    {
        public LaunchAPSClientMonitor()
        {
            InitializeComponent();
        }

        private void LaunchAPSClientMonitor_Load(object sender, EventArgs e)
        {
            ShowInTaskbar = false;
            this.Hide();
        }

        private void CheckRegStatus_Tick(object sender, EventArgs e)
        {
            CheckUpdateStatus();
        }

        public void CheckUpdateStatus()
        {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Atlas Development\\", "ATLASPrintService\\APSSTATUS");

            if(File.Exists(file))
            {
                // The comparison is exact, so a trailing newline or whitespace in the file
                // prevents the launch.
                if(File.ReadAllText(file) == "Updated")
                {
                    StartAPSClientMonitor();
                    // The monitor is started before this process is killed.
                    Process.GetCurrentProcess().Kill();
                }
            }
        }

        private void StartAPSClientMonitor()
        {
            try
            {
                // The monitor is launched only while a process named ATLASPrintService runs, and
                // any failure is swallowed.
                if (Process.GetProcessesByName("ATLASPrintService").Length > 0)
                {
                    string monitorpath = GetAPSClientMonitorPath();
                    Process monitorProcess = new Process();
                    monitorProcess.StartInfo.WorkingDirectory = Path.GetDirectoryName(monitorpath);
                    monitorProcess.StartInfo.FileName = "APSClientMonitor.exe";
                    monitorProcess.Start();
                }
            }
            catch (Exception) { }
        }

        private string GetAPSClientMonitorPath()
        {
            string monitorpath = "";

            try
            {
                string[] args = Environment.GetCommandLineArgs();

                if (args.Length > 0)
                {
                    // args[0] is this program's own path, so the encoded folder is the first real
                    // argument.
                    byte[] data = Convert.FromBase64String(args[1]);
                    monitorpath = Encoding.UTF8.GetString(data);
                    // The trailing backslash makes GetDirectoryName return the folder itself, so
                    // "C:\Apps\Mon\" yields "C:\Apps\Mon".
                    monitorpath += "\\";
                }

                return monitorpath;

            }
            catch
            {
                return monitorpath;
            }
        }
    }
}
