/*
 * Shown starts a background thread that builds a Care from the watch ports, asks it for the Care
 * and posts found to the UI thread. found either shows the not-found text and keeps the dialog
 * open, or builds CareMainForm1 and closes the dialog.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace RunWatch
{
    /// <summary>
    /// Looks for the Care on the serial ports that no watch holds, registers the one found with
    /// DeviceController and opens its download form; says so when there is none. Closing it
    /// without a Care ends the program.
    /// </summary>
    public class SearchDeviceDialog : Form
    {
        private Label labStatus;
        private bool opened;

        public SearchDeviceDialog()
        {
            InitializeComponent();
            L10n.SwitchLanguage(this, L10n.CurrentLang);
            labStatus.Text = L10n.getL10nStr("CareSearching");
        }

        private void InitializeComponent()
        {
            labStatus = new Label();
            SuspendLayout();
            labStatus.Location = new Point(20, 20);
            labStatus.Name = "labStatus";
            labStatus.Size = new Size(260, 60);
            ClientSize = new Size(300, 100);
            Controls.Add(labStatus);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "SearchDeviceDialog";
            StartPosition = FormStartPosition.CenterScreen;
            Shown += SearchDeviceDialog_Shown;
            FormClosed += SearchDeviceDialog_FormClosed;
            ResumeLayout(false);
        }

        private void SearchDeviceDialog_Shown(object sender, EventArgs e)
        {
            // Started from Shown so the dialog is on screen before the search begins; as a
            // background thread it does not keep the process alive.
            Thread search = new Thread(() =>
            {
                Care care = new Care(DeviceController.getInstance().getAllWatchPortList());
                string name = care.getCare();
                BeginInvoke(new Action(() => found(care, name)));
            });
            search.IsBackground = true;
            search.Start();
        }

        private void found(Care care, string name)
        {
            if (name == null)
            {
                labStatus.Text = L10n.getL10nStr("CareNotFound");
                return;
            }
            // The name getCare returned is both the device key and the port that CareMainForm1
            // opens.
            DeviceController.getInstance().addCareDevice(name, care);
            UIController.getUIs()._careMainForm = new CareMainForm1(care, name);
            UIController.getUIs()._careMainForm.Show();
            // Set before Close, because FormClosed would otherwise end the program.
            opened = true;
            Close();
        }

        private void SearchDeviceDialog_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (!opened)
            {
                Application.Exit();
            }
        }
    }
}
