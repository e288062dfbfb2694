namespace RunWatch
{
    partial class LoginForm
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LoginForm));
            this.VersionLab = new System.Windows.Forms.Label();
            this.linkLabel3 = new System.Windows.Forms.LinkLabel();
            this.pictureBox3 = new System.Windows.Forms.PictureBox();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.linkLabel2 = new System.Windows.Forms.LinkLabel();
            this.linkLabel1 = new System.Windows.Forms.LinkLabel();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.loginBtn = new System.Windows.Forms.Button();
            this.pwdTxt = new System.Windows.Forms.TextBox();
            this.accountTxt = new System.Windows.Forms.TextBox();
            this.pb_social_wb = new System.Windows.Forms.PictureBox();
            this.pb_social_qq = new System.Windows.Forms.PictureBox();
            this.pb_social_fb = new System.Windows.Forms.PictureBox();
            this.pboxIntChinaIcon = new System.Windows.Forms.PictureBox();
            this.pBoxIntChinaBtn = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pb_social_wb)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pb_social_qq)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pb_social_fb)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pboxIntChinaIcon)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pBoxIntChinaBtn)).BeginInit();
            this.SuspendLayout();
            // 
            // VersionLab
            // 
            resources.ApplyResources(this.VersionLab, "VersionLab");
            this.VersionLab.BackColor = System.Drawing.Color.Transparent;
            this.VersionLab.ForeColor = System.Drawing.SystemColors.AppWorkspace;
            this.VersionLab.Name = "VersionLab";
            // 
            // linkLabel3
            // 
            this.linkLabel3.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.linkLabel3, "linkLabel3");
            this.linkLabel3.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(192)))), ((int)(((byte)(128)))));
            this.linkLabel3.LinkColor = System.Drawing.Color.White;
            this.linkLabel3.Name = "linkLabel3";
            this.linkLabel3.TabStop = true;
            this.linkLabel3.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel3_LinkClicked);
            // 
            // pictureBox3
            // 
            this.pictureBox3.BackColor = System.Drawing.Color.White;
            resources.ApplyResources(this.pictureBox3, "pictureBox3");
            this.pictureBox3.Image = global::RunWatch.Properties.Resources.password;
            this.pictureBox3.Name = "pictureBox3";
            this.pictureBox3.TabStop = false;
            this.pictureBox3.MouseMove += new System.Windows.Forms.MouseEventHandler(this.pictureBox3_MouseMove);
            // 
            // pictureBox2
            // 
            this.pictureBox2.BackColor = System.Drawing.Color.White;
            resources.ApplyResources(this.pictureBox2, "pictureBox2");
            this.pictureBox2.Image = global::RunWatch.Properties.Resources.email;
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.TabStop = false;
            this.pictureBox2.MouseMove += new System.Windows.Forms.MouseEventHandler(this.pictureBox2_MouseMove);
            // 
            // linkLabel2
            // 
            this.linkLabel2.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.linkLabel2, "linkLabel2");
            this.linkLabel2.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(192)))), ((int)(((byte)(128)))));
            this.linkLabel2.LinkColor = System.Drawing.Color.White;
            this.linkLabel2.Name = "linkLabel2";
            this.linkLabel2.TabStop = true;
            this.linkLabel2.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel2_LinkClicked);
            // 
            // linkLabel1
            // 
            this.linkLabel1.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.linkLabel1, "linkLabel1");
            this.linkLabel1.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(192)))), ((int)(((byte)(128)))));
            this.linkLabel1.LinkColor = System.Drawing.Color.White;
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.TabStop = true;
            this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackColor = System.Drawing.Color.Transparent;
            this.pictureBox1.BackgroundImage = global::RunWatch.Properties.Resources.X;
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            this.pictureBox1.Click += new System.EventHandler(this.pictureBox1_Click);
            // 
            // loginBtn
            // 
            this.loginBtn.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.loginBtn, "loginBtn");
            this.loginBtn.Cursor = System.Windows.Forms.Cursors.Default;
            this.loginBtn.FlatAppearance.BorderSize = 0;
            this.loginBtn.Name = "loginBtn";
            this.loginBtn.UseVisualStyleBackColor = false;
            this.loginBtn.Click += new System.EventHandler(this.loginBtn_Click);
            // 
            // pwdTxt
            // 
            this.pwdTxt.BorderStyle = System.Windows.Forms.BorderStyle.None;
            resources.ApplyResources(this.pwdTxt, "pwdTxt");
            this.pwdTxt.Name = "pwdTxt";
            this.pwdTxt.TextChanged += new System.EventHandler(this.pwdTxt_TextChanged);
            // 
            // accountTxt
            // 
            this.accountTxt.BorderStyle = System.Windows.Forms.BorderStyle.None;
            resources.ApplyResources(this.accountTxt, "accountTxt");
            this.accountTxt.ForeColor = System.Drawing.SystemColors.WindowText;
            this.accountTxt.Name = "accountTxt";
            this.accountTxt.MouseDown += new System.Windows.Forms.MouseEventHandler(this.accountTxt_MouseDown);
            this.accountTxt.MouseEnter += new System.EventHandler(this.accountTxt_MouseEnter);
            // 
            // pb_social_wb
            // 
            this.pb_social_wb.BackColor = System.Drawing.Color.Transparent;
            this.pb_social_wb.BackgroundImage = global::RunWatch.Properties.Resources.webo_icon;
            resources.ApplyResources(this.pb_social_wb, "pb_social_wb");
            this.pb_social_wb.Name = "pb_social_wb";
            this.pb_social_wb.TabStop = false;
            this.pb_social_wb.Click += new System.EventHandler(this.pb_social_wb_Click);
            // 
            // pb_social_qq
            // 
            this.pb_social_qq.BackColor = System.Drawing.Color.Transparent;
            this.pb_social_qq.BackgroundImage = global::RunWatch.Properties.Resources.qq_icon;
            resources.ApplyResources(this.pb_social_qq, "pb_social_qq");
            this.pb_social_qq.Name = "pb_social_qq";
            this.pb_social_qq.TabStop = false;
            this.pb_social_qq.Click += new System.EventHandler(this.pb_social_qq_Click);
            // 
            // pb_social_fb
            // 
            this.pb_social_fb.BackColor = System.Drawing.Color.Transparent;
            this.pb_social_fb.BackgroundImage = global::RunWatch.Properties.Resources.fb_icon;
            resources.ApplyResources(this.pb_social_fb, "pb_social_fb");
            this.pb_social_fb.Name = "pb_social_fb";
            this.pb_social_fb.TabStop = false;
            this.pb_social_fb.Click += new System.EventHandler(this.pb_social_fb_Click);
            // 
            // pboxIntChinaIcon
            // 
            this.pboxIntChinaIcon.BackColor = System.Drawing.Color.Transparent;
            this.pboxIntChinaIcon.BackgroundImage = global::RunWatch.Properties.Resources.icon_int;
            resources.ApplyResources(this.pboxIntChinaIcon, "pboxIntChinaIcon");
            this.pboxIntChinaIcon.Name = "pboxIntChinaIcon";
            this.pboxIntChinaIcon.TabStop = false;
            // 
            // pBoxIntChinaBtn
            // 
            this.pBoxIntChinaBtn.BackColor = System.Drawing.Color.Transparent;
            this.pBoxIntChinaBtn.BackgroundImage = global::RunWatch.Properties.Resources.int_to_china;
            resources.ApplyResources(this.pBoxIntChinaBtn, "pBoxIntChinaBtn");
            this.pBoxIntChinaBtn.Name = "pBoxIntChinaBtn";
            this.pBoxIntChinaBtn.TabStop = false;
            this.pBoxIntChinaBtn.Click += new System.EventHandler(this.int_china_switchBtn_click);
            // 
            // LoginForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ButtonFace;
            this.BackgroundImage = global::RunWatch.Properties.Resources.Login;
            this.Controls.Add(this.pBoxIntChinaBtn);
            this.Controls.Add(this.pboxIntChinaIcon);
            this.Controls.Add(this.pb_social_wb);
            this.Controls.Add(this.VersionLab);
            this.Controls.Add(this.pb_social_qq);
            this.Controls.Add(this.linkLabel3);
            this.Controls.Add(this.pb_social_fb);
            this.Controls.Add(this.pictureBox3);
            this.Controls.Add(this.pictureBox2);
            this.Controls.Add(this.linkLabel2);
            this.Controls.Add(this.linkLabel1);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.loginBtn);
            this.Controls.Add(this.pwdTxt);
            this.Controls.Add(this.accountTxt);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.Name = "LoginForm";
            this.TransparencyKey = System.Drawing.Color.Black;
            this.Load += new System.EventHandler(this.LoginForm_Load);
            this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.LoginForm_KeyPress);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pb_social_wb)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pb_social_qq)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pb_social_fb)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pboxIntChinaIcon)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pBoxIntChinaBtn)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        public System.Windows.Forms.TextBox pwdTxt;
        public System.Windows.Forms.TextBox accountTxt;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.LinkLabel linkLabel2;
        private System.Windows.Forms.LinkLabel linkLabel1;
        private System.Windows.Forms.PictureBox pictureBox2;
        private System.Windows.Forms.PictureBox pictureBox3;
        private System.Windows.Forms.LinkLabel linkLabel3;
        private System.Windows.Forms.Label VersionLab;
        public System.Windows.Forms.Button loginBtn;
        private System.Windows.Forms.PictureBox pb_social_fb;
        private System.Windows.Forms.PictureBox pb_social_wb;
        private System.Windows.Forms.PictureBox pb_social_qq;
        private System.Windows.Forms.PictureBox pboxIntChinaIcon;
        private System.Windows.Forms.PictureBox pBoxIntChinaBtn;
    }
}
