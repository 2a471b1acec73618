using System;
using System.Windows.Forms;
using APSClientMonitor.ClientMonitorImplementation;

namespace APSClientMonitor.Forms
{
    /// <summary>
    /// Asks for the service's default PDF directory, prefilled with the current one.
    /// </summary>
    public class DefaultDirectorySelection : Form
    {
        private readonly TextBox folderTextBox = new TextBox { Left = 12, Top = 32, Width = 360 };
        private readonly Label warningLabel = new Label { Left = 12, Top = 60, Width = 360, Height = 32 };
        private readonly Button saveButton = new Button { Text = "Save", Left = 297, Top = 96, Width = 75 };

        public DefaultDirectorySelection()
        {
            Text = "Change Default PDF Directory";
            ClientSize = new System.Drawing.Size(384, 130);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Controls.Add(new Label { Text = "Default PDF directory:", Left = 12, Top = 12, Width = 360 });
            Controls.Add(folderTextBox);
            Controls.Add(warningLabel);
            Controls.Add(saveButton);
            AcceptButton = saveButton;
            folderTextBox.Text = new ConfigManagement().defaultPDFDirPath;
            saveButton.Click += (sender, e) => new ConfigManagement { Parent = this }.SetDefaultPdfDirectory(folderTextBox.Text.Trim(), this, warningLabel, folderTextBox);
            FormClosed += (sender, e) => ConfigManagement.defaultDirSel_form_launched = false;
        }
    }
}
