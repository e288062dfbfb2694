namespace RunWatch
{
    partial class PreferenceForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PreferenceForm));
            this.linkLabel2 = new System.Windows.Forms.LinkLabel();
            this.picUpdateFW = new System.Windows.Forms.PictureBox();
            this.picChkVer = new System.Windows.Forms.PictureBox();
            this.btnClose = new System.Windows.Forms.PictureBox();
            this.comboxLang = new System.Windows.Forms.ComboBox();
            this.btnBack = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.picUpdateFW)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picChkVer)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.btnClose)).BeginInit();
            this.SuspendLayout();
            // 
            // linkLabel2
            // 
            this.linkLabel2.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.linkLabel2, "linkLabel2");
            this.linkLabel2.ForeColor = System.Drawing.Color.FromArgb(255, 192, 128);
            this.linkLabel2.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
            this.linkLabel2.LinkColor = System.Drawing.Color.White;
            this.linkLabel2.Name = "linkLabel2";
            this.linkLabel2.TabStop = true;
            this.linkLabel2.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel2_LinkClicked);
            // 
            // picUpdateFW
            // 
            this.picUpdateFW.BackColor = System.Drawing.Color.Transparent;
            this.picUpdateFW.BackgroundImage = RunWatch.Properties.Resources.P_Updata_Gowatch;
            resources.ApplyResources(this.picUpdateFW, "picUpdateFW");
            this.picUpdateFW.Name = "picUpdateFW";
            this.picUpdateFW.TabStop = false;
            this.picUpdateFW.Click += new System.EventHandler(this.btnUpgrade_Click);
            // 
            // picChkVer
            // 
            this.picChkVer.BackColor = System.Drawing.Color.Transparent;
            this.picChkVer.BackgroundImage = RunWatch.Properties.Resources.P_New_Version;
            resources.ApplyResources(this.picChkVer, "picChkVer");
            this.picChkVer.Name = "picChkVer";
            this.picChkVer.TabStop = false;
            this.picChkVer.Click += new System.EventHandler(this.btnSync_Click);
            // 
            // btnClose
            // 
            this.btnClose.BackColor = System.Drawing.Color.Transparent;
            this.btnClose.BackgroundImage = RunWatch.Properties.Resources.X;
            resources.ApplyResources(this.btnClose, "btnClose");
            this.btnClose.Name = "btnClose";
            this.btnClose.TabStop = false;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // comboxLang
            // 
            this.comboxLang.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            resources.ApplyResources(this.comboxLang, "comboxLang");
            this.comboxLang.FormattingEnabled = true;
            this.comboxLang.Name = "comboxLang";
            this.comboxLang.TabStop = false;
            this.comboxLang.SelectedIndexChanged += new System.EventHandler(this.comboxLang_SelectedIndexChanged);
            this.comboxLang.TextChanged += new System.EventHandler(this.comboxLang_TextChanged);
            // 
            // btnBack
            // 
            this.btnBack.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.btnBack, "btnBack");
            this.btnBack.FlatAppearance.BorderSize = 0;
            this.btnBack.ForeColor = System.Drawing.Color.Transparent;
            this.btnBack.Name = "btnBack";
            this.btnBack.TabStop = false;
            this.btnBack.UseVisualStyleBackColor = false;
            this.btnBack.Click += new System.EventHandler(this.btnBack_Click);
            // 
            // PreferenceForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = RunWatch.Properties.Resources.Preference;
            this.Controls.Add(this.linkLabel2);
            this.Controls.Add(this.picUpdateFW);
            this.Controls.Add(this.picChkVer);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.comboxLang);
            this.Controls.Add(this.btnBack);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "PreferenceForm";
            this.TransparencyKey = System.Drawing.Color.Yellow;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.PreferenceForm_FormClosed);
            this.Load += new System.EventHandler(this.PreferenceForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.picUpdateFW)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picChkVer)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.btnClose)).EndInit();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Button btnBack;
        private System.Windows.Forms.ComboBox comboxLang;
        private System.Windows.Forms.PictureBox btnClose;
        private System.Windows.Forms.PictureBox picChkVer;
        private System.Windows.Forms.LinkLabel linkLabel2;
        public System.Windows.Forms.PictureBox picUpdateFW;
    }
}
