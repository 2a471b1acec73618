/*
 * Contract for checking the print service and its port and for updating the tray icon from its
 * status.
 */
using System.Windows.Forms;

namespace APSClientMonitor
{
    
    internal interface IAPSStatus
    {
        string GetAPSStatus(string processName, NotifyIcon notifyIcon);
        bool serviceIsRunning(string ServiceName);
        bool checkPrintService();
        void ChangeTrayIcon(string status, NotifyIcon notifyIcon);
        string GetApsPort();
    }
}
