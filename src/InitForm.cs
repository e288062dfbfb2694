/*
 * The combo list is filled in the order of Globals.values.languages, so its SelectedIndex leads
 * back to a language code in that list.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RunWatch
{
    /// <summary>
    /// Asked on the first start: the user picks the program's language, returned in returnValue
    /// (one of Globals.values.languages; the first one when the dialog is closed).
    /// </summary>
    public class InitForm : Form
    {
        public string returnValue;
        private ComboBox comboLang;
        private Button btnOk;

        public InitForm()
        {
            InitializeComponent();
            foreach (string lang in Globals.values.languages)
            {
                // Language keys in the text tables use '_' where language codes use '-': zh-tw is
                // looked up as zh_tw.
                comboLang.Items.Add(L10n.getL10nStr(lang.Replace("-", "_")));
            }
            comboLang.SelectedIndex = 0;
            returnValue = Globals.values.languages[0];
            L10n.SwitchLanguage(this, L10n.CurrentLang);
        }

        private void InitializeComponent()
        {
            comboLang = new ComboBox();
            btnOk = new Button();
            SuspendLayout();
            comboLang.DropDownStyle = ComboBoxStyle.DropDownList;
            comboLang.Location = new Point(20, 20);
            comboLang.Name = "comboLang";
            comboLang.Size = new Size(200, 24);
            btnOk.Location = new Point(70, 60);
            btnOk.Name = "btnOk";
            btnOk.Size = new Size(100, 30);
            btnOk.Text = "OK";
            btnOk.Click += btnOk_Click;
            AcceptButton = btnOk;
            ClientSize = new Size(240, 110);
            Controls.Add(comboLang);
            Controls.Add(btnOk);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "InitForm";
            StartPosition = FormStartPosition.CenterScreen;
            ResumeLayout(false);
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            returnValue = Globals.values.languages[comboLang.SelectedIndex];
            Close();
        }
    }
}
