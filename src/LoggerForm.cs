/*
 * The window is made once and kept. log appends to its single read-only text box, and the closing
 * handler turns a user's close into a hide.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RunWatch
{
    /// <summary>
    /// The log window: shows the lines it is given, from any thread. Closing it only hides it.
    /// </summary>
    public class LoggerForm : Form
    {
        private TextBox txtLog;

        public LoggerForm()
        {
            txtLog = new TextBox();
            txtLog.Dock = DockStyle.Fill;
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Both;
            Controls.Add(txtLog);
            ClientSize = new Size(600, 400);
            Name = "LoggerForm";
            L10n.SwitchLanguage(this, L10n.CurrentLang);
            FormClosing += (sender, e) =>
            {
                // Only a user's close is cancelled; a close for another reason, such as the
                // program ending, goes on.
                e.Cancel = e.CloseReason == CloseReason.UserClosing;
                Hide();
            };
        }

        public void log(string line)
        {
            if (InvokeRequired)
            {
                // The call is posted and not waited for, so the caller goes on before the line is
                // shown.
                BeginInvoke(new Action(() => log(line)));
                return;
            }
            txtLog.AppendText(line + Environment.NewLine);
        }
    }
}
