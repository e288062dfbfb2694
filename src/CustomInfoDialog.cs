/*
 * The caller's texts are set after the language switch, so they replace any table text. The custom
 * button returns Yes, and the OK button returns OK; Enter also presses OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RunWatch
{
    /// <summary>
    /// A message with a button of the caller's own (DialogResult.Yes) beside OK.
    /// </summary>
    public class CustomInfoDialog : Form
    {
        private Label labContent;
        private Button btnCustom;
        private Button btnOk;

        public CustomInfoDialog(string content, string customBtn, string title)
        {
            InitializeComponent();
            L10n.SwitchLanguage(this, L10n.CurrentLang);
            labContent.Text = content;
            btnCustom.Text = customBtn;
            Text = title;
        }

        private void InitializeComponent()
        {
            labContent = new Label();
            btnCustom = new Button();
            btnOk = new Button();
            SuspendLayout();
            labContent.Location = new Point(20, 20);
            labContent.Name = "labContent";
            labContent.Size = new Size(320, 70);
            btnCustom.DialogResult = DialogResult.Yes;
            btnCustom.Location = new Point(60, 100);
            btnCustom.Name = "btnCustom";
            btnCustom.Size = new Size(140, 30);
            btnOk.DialogResult = DialogResult.OK;
            btnOk.Location = new Point(220, 100);
            btnOk.Name = "btnOk";
            btnOk.Size = new Size(80, 30);
            btnOk.Text = "OK";
            AcceptButton = btnOk;
            ClientSize = new Size(360, 150);
            Controls.Add(labContent);
            Controls.Add(btnCustom);
            Controls.Add(btnOk);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "CustomInfoDialog";
            ResumeLayout(false);
        }
    }
}
