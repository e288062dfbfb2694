using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using RunWatch.Properties;

namespace RunWatch
{
    public partial class MainForm
    {
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(MainForm));
            btnJump = new Button();
            btnDeleteAll = new Button();
            labMemory = new Label();
            pictureBox3 = new PictureBox();
            pictureBox2 = new PictureBox();
            linkLabel1 = new LinkLabel();
            btnUpload = new Button();
            btnBack = new Button();
            comboBox1 = new ComboBox();
            btnSetting = new PictureBox();
            btnSync = new PictureBox();
            pictureBox1 = new PictureBox();
            pictureBox4 = new PictureBox();
            btnDeleteAll_2 = new Button();
            ((ISupportInitialize)pictureBox3).BeginInit();
            ((ISupportInitialize)pictureBox2).BeginInit();
            ((ISupportInitialize)btnSetting).BeginInit();
            ((ISupportInitialize)btnSync).BeginInit();
            ((ISupportInitialize)pictureBox1).BeginInit();
            ((ISupportInitialize)pictureBox4).BeginInit();
            SuspendLayout();
            // 
            // btnJump
            // 
            btnJump.BackColor = Color.Gray;

            resources.ApplyResources(btnJump, "btnJump");
            btnJump.Name = "btnJump";
            btnJump.TabStop = false;
            btnJump.UseVisualStyleBackColor = true;
            btnJump.Click += btnJump_Click;
            // 
            // btnDeleteAll
            // 
            btnDeleteAll.BackColor = Color.Transparent;
            btnDeleteAll.BackgroundImage = Resources.P_Disdelete;

            resources.ApplyResources(btnDeleteAll, "btnDeleteAll");
            btnDeleteAll.FlatAppearance.BorderSize = 0;
            btnDeleteAll.FlatAppearance.MouseDownBackColor = Color.Transparent;
            btnDeleteAll.FlatAppearance.MouseOverBackColor = Color.Transparent;
            btnDeleteAll.ForeColor = Color.Transparent;
            btnDeleteAll.Name = "btnDeleteAll";
            btnDeleteAll.TabStop = false;
            btnDeleteAll.UseVisualStyleBackColor = false;
            btnDeleteAll.Click += btnDeleteAll_Click;
            // 
            // labMemory
            // 
            labMemory.BackColor = Color.Transparent;

            resources.ApplyResources(labMemory, "labMemory");
            labMemory.ForeColor = Color.Black;
            labMemory.Name = "labMemory";
            // 
            // pictureBox3
            // 
            pictureBox3.BackColor = Color.Transparent;
            pictureBox3.BackgroundImage = Resources.mask;

            resources.ApplyResources(pictureBox3, "pictureBox3");
            pictureBox3.Name = "pictureBox3";
            pictureBox3.TabStop = false;
            // 
            // pictureBox2
            // 
            pictureBox2.BackColor = Color.White;
            pictureBox2.BackgroundImage = Resources.mask;

            resources.ApplyResources(pictureBox2, "pictureBox2");
            pictureBox2.Name = "pictureBox2";
            pictureBox2.TabStop = false;
            // 
            // linkLabel1
            // 
            linkLabel1.BackColor = Color.Transparent;

            resources.ApplyResources(linkLabel1, "linkLabel1");
            linkLabel1.ForeColor = Color.FromArgb(255, 192, 128);
            linkLabel1.LinkBehavior = LinkBehavior.HoverUnderline;
            linkLabel1.LinkColor = Color.White;
            linkLabel1.Name = "linkLabel1";
            linkLabel1.TabStop = true;
            linkLabel1.LinkClicked += linkLabel1_LinkClicked;
            // 
            // btnUpload
            // 
            btnUpload.BackColor = Color.Gray;

            resources.ApplyResources(btnUpload, "btnUpload");
            btnUpload.Name = "btnUpload";
            btnUpload.TabStop = false;
            btnUpload.UseVisualStyleBackColor = true;
            btnUpload.Click += btnUpload_Click;
            // 
            // btnBack
            // 
            btnBack.BackColor = Color.Transparent;
            btnBack.BackgroundImage = Resources.P_Logout;

            resources.ApplyResources(btnBack, "btnBack");
            btnBack.FlatAppearance.BorderSize = 0;
            btnBack.FlatAppearance.MouseDownBackColor = Color.Transparent;
            btnBack.FlatAppearance.MouseOverBackColor = Color.Transparent;
            btnBack.ForeColor = Color.Transparent;
            btnBack.Name = "btnBack";
            btnBack.TabStop = false;
            btnBack.UseVisualStyleBackColor = false;
            btnBack.Click += btnBack_Click;
            // 
            // comboBox1
            // 
            comboBox1.DropDownStyle = ComboBoxStyle.DropDownList;

            resources.ApplyResources(comboBox1, "comboBox1");
            comboBox1.Name = "comboBox1";
            comboBox1.TabStop = false;
            comboBox1.SelectedIndexChanged += comboBox1_SelectedIndexChanged;
            // 
            // btnSetting
            // 
            btnSetting.BackColor = Color.Transparent;
            btnSetting.BackgroundImage = Resources.P_preference;

            resources.ApplyResources(btnSetting, "btnSetting");
            btnSetting.Name = "btnSetting";
            btnSetting.TabStop = false;
            btnSetting.Click += btnSetting_Click;
            // 
            // btnSync
            // 
            btnSync.BackColor = Color.Transparent;
            btnSync.BackgroundImage = Resources.P_import_data_off;

            resources.ApplyResources(btnSync, "btnSync");
            btnSync.Name = "btnSync";
            btnSync.TabStop = false;
            btnSync.Click += btnSync_Click;
            // 
            // pictureBox1
            // 
            pictureBox1.BackColor = Color.Transparent;
            pictureBox1.BackgroundImage = Resources.X;

            resources.ApplyResources(pictureBox1, "pictureBox1");
            pictureBox1.Name = "pictureBox1";
            pictureBox1.TabStop = false;
            pictureBox1.Click += pictureBox1_Click;
            // 
            // pictureBox4
            // 
            pictureBox4.BackColor = Color.Transparent;
            pictureBox4.BackgroundImage = Resources.LabMsg;

            resources.ApplyResources(pictureBox4, "pictureBox4");
            pictureBox4.Name = "pictureBox4";
            pictureBox4.TabStop = false;
            // 
            // btnDeleteAll_2
            // 
            btnDeleteAll_2.BackColor = Color.Transparent;
            btnDeleteAll_2.BackgroundImage = Resources.P_Disdelete;

            resources.ApplyResources(btnDeleteAll_2, "btnDeleteAll_2");
            btnDeleteAll_2.FlatAppearance.BorderSize = 0;
            btnDeleteAll_2.FlatAppearance.MouseDownBackColor = Color.Transparent;
            btnDeleteAll_2.FlatAppearance.MouseOverBackColor = Color.Transparent;
            btnDeleteAll_2.ForeColor = Color.Transparent;
            btnDeleteAll_2.Name = "btnDeleteAll_2";
            btnDeleteAll_2.TabStop = false;
            btnDeleteAll_2.UseVisualStyleBackColor = false;
            btnDeleteAll_2.Click += btnDeleteAll_2_Click_1;
            // 
            // MainForm
            // 
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Font;

            BackColor = SystemColors.Control;
            BackgroundImage = Resources.Import;
            Controls.Add(btnJump);
            Controls.Add(btnDeleteAll);
            Controls.Add(labMemory);
            Controls.Add(pictureBox3);
            Controls.Add(pictureBox2);
            Controls.Add(linkLabel1);
            Controls.Add(btnUpload);
            Controls.Add(btnBack);
            Controls.Add(comboBox1);
            Controls.Add(btnSetting);
            Controls.Add(btnSync);
            Controls.Add(pictureBox1);
            Controls.Add(pictureBox4);
            Controls.Add(btnDeleteAll_2);
            FormBorderStyle = FormBorderStyle.None;
            Name = "MainForm";
            TransparencyKey = Color.Black;
            FormClosed += MainForm_FormClosed;
            Load += MainForm_Load;
            ((ISupportInitialize)pictureBox3).EndInit();
            ((ISupportInitialize)pictureBox2).EndInit();
            ((ISupportInitialize)btnSetting).EndInit();
            ((ISupportInitialize)btnSync).EndInit();
            ((ISupportInitialize)pictureBox1).EndInit();
            ((ISupportInitialize)pictureBox4).EndInit();
            ResumeLayout(false);
        }

        private IContainer components;

        private PictureBox pictureBox1;

        private PictureBox btnSetting;

        private Button btnBack;

        private LinkLabel linkLabel1;

        private PictureBox pictureBox3;

        private PictureBox pictureBox4;

        public PictureBox pictureBox2;

        public PictureBox btnSync;

        public Button btnUpload;

        public ComboBox comboBox1;

        private Label labMemory;

        public Button btnDeleteAll;

        public Button btnDeleteAll_2;

        public Button btnJump;
    }
}
