/*
 * Dialog that shows the current default PDF directory from ConfigManagement on load and hands the
 * trimmed entry to SetDefaultPdfDirectory on Save. It passes itself, the warning label and the
 * text box so that call can report back on this form. Closing clears ConfigManagement's static
 * defaultDirSel_form_launched flag.
 */
using System;
using System.Windows.Forms;
using APSClientMonitor.ClientMonitorImplementation;

namespace APSClientMonitor.Forms
{
    /// <summary>
    /// Asks for the service's default PDF directory, prefilled with the current one.
    /// </summary>
    public partial class DefaultDirectorySelection : Form
    {
        public DefaultDirectorySelection()
        {
            InitializeComponent();
        }

        private void DefaultDirectorySelection_Load(object sender, EventArgs e)
        {
            txtDefaultPdfDirectory.Text = new ConfigManagement().defaultPDFDirPath;
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            ConfigManagement configManagement = new ConfigManagement();
            configManagement.Parent = this;
            configManagement.SetDefaultPdfDirectory(txtDefaultPdfDirectory.Text.Trim(), this, lblWarning, txtDefaultPdfDirectory);
        }

        private void DefaultDirectorySelection_FormClosed(object sender, FormClosedEventArgs e)
        {
            ConfigManagement.defaultDirSel_form_launched = false;
        }
    }
}
