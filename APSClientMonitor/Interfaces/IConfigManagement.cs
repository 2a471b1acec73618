/*
 * Contract through which the tray menu forwards a clicked item's title.
 */
using System.Windows.Forms;

namespace APSClientMonitor.Interfaces
{
    internal interface IConfigManagement
    {
        void SetMenuAction(string menuTitle);
  
    }
}
