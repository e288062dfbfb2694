/*
 * Both buttons set chosen before they close the form, and FormClosed ends the program only while
 * chosen is false, so closing without a pick is the only way this dialog exits the program.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RunWatch
{
    /// <summary>
    /// The device chooser the start-up opens: the watch goes on to the login form, the Care to the
    /// search for it. Closing it without a choice ends the program.
    /// </summary>
    public class ChoiceDeviceDialog : Form
    {
        private Button btnWatch;
        private Button btnCare;
        private bool chosen;

        public ChoiceDeviceDialog()
        {
            InitializeComponent();
            L10n.SwitchLanguage(this, L10n.CurrentLang);
        }

        private void InitializeComponent()
        {
            btnWatch = new Button();
            btnCare = new Button();
            SuspendLayout();
            btnWatch.Location = new Point(20, 20);
            btnWatch.Name = "btnWatch";
            btnWatch.Size = new Size(120, 80);
            btnWatch.Click += btnWatch_Click;
            btnCare.Location = new Point(160, 20);
            btnCare.Name = "btnCare";
            btnCare.Size = new Size(120, 80);
            btnCare.Click += btnCare_Click;
            ClientSize = new Size(300, 120);
            Controls.Add(btnWatch);
            Controls.Add(btnCare);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ChoiceDeviceDialog";
            StartPosition = FormStartPosition.CenterScreen;
            FormClosed += ChoiceDeviceDialog_FormClosed;
            ResumeLayout(false);
        }

        private void btnWatch_Click(object sender, EventArgs e)
        {
            chosen = true;
            // Hides the form that UIController keeps as _selectDeviceForm before the next window
            // is shown.
            UIController.getUIs()._selectDeviceForm.Hide();
            UIController.getUIs().loginFormUI.Show();
            Close();
        }

        private void btnCare_Click(object sender, EventArgs e)
        {
            chosen = true;
            UIController.getUIs()._selectDeviceForm.Hide();
            // A new SearchDeviceDialog is made and stored in UIController on each pick, and its
            // Shown event starts the search.
            UIController.getUIs()._searchDeviceDialog = new SearchDeviceDialog();
            UIController.getUIs()._searchDeviceDialog.Show();
            Close();
        }

        private void ChoiceDeviceDialog_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (!chosen)
            {
                Application.Exit();
            }
        }
    }
}
