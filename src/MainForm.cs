using System;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace RunWatch
{
    public partial class MainForm : BaseForm
    {
        public int timeout = 3;

        public string traceLogInfo = "";

        private string _deviceName;

        private string _deviceType;

        private string _deviceVersion;

        private int _deviceUsage;

        public int beginSeond;

        public bool detectFlag;

        public byte[] fileBytes;

        public bool debug;

        public MainForm()
        {
            InitializeComponent();
            _deviceName = "";
            _deviceType = "";
            _deviceVersion = "";
            // A usage of -1 marks "no device" for the memory bar and the delete buttons.
            _deviceUsage = -1;
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            ShowInTaskbar = true;
            // Device callbacks update this form from worker threads, and this turns off the
            // Windows Forms cross-thread check that would throw for them.
            CheckForIllegalCrossThreadCalls = false;
            refresh();
            btnBack.FlatAppearance.MouseOverBackColor = Color.Transparent;
            Show();
        }

        public void showDevOptions(bool enabled)
        {
            btnUpload.Visible = enabled;
            comboBox1.Visible = enabled;
            btnJump.Visible = enabled;
        }

        public void refresh()
        {
            // The language is applied first so that the image and text updates after it are not
            // overwritten.
            L10n.SwitchLanguage(this, L10n.CurrentLang);
            // The upload, device list and jump controls are shown only in DEV mode.
            showDevOptions(Globals.values.DEV);
            SetImageButton();
            SetSyncButton();
            SetBackgroundImage();
            SetMemoryProgressImage();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void setDeviceName(string deviceName)
        {
            // Setting comboBox1.SelectedIndex below raises SelectedIndexChanged. The name is
            // stored before that, so a repeat call with the same name returns here instead of
            // refreshing again. Names the controller does not know are ignored.
            if (_deviceName == deviceName || !DeviceController.getInstance().isDeviceExisted(deviceName))
            {
                return;
            }
            _deviceName = deviceName;
            _deviceType = DeviceController.getInstance().getWatchDevice(_deviceName).getWatchType();
            _deviceVersion = DeviceController.getInstance().getWatchDevice(_deviceName).getWatchVersion();
            _deviceUsage = DeviceController.getInstance().getWatchDevice(_deviceName).getWatchUsage();
            // Add each name only once, so a reconnected watch does not appear twice in the list.
            if (!comboBox1.Items.Contains(deviceName))
            {
                comboBox1.Items.Add(deviceName);
            }
            comboBox1.SelectedIndex = comboBox1.Items.IndexOf(deviceName);
            refresh();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void unsetDeviceName(string deviceName)
        {
            comboBox1.Items.Remove(deviceName);
            // When another watch is still connected, fall back to the last port in the
            // controller's list. Otherwise clear every field and use -1 for usage, which is the
            // "no device" state.
            if (DeviceController.getInstance().getWatchPortList().Count != 0)
            {
                _deviceName = DeviceController.getInstance().getWatchPortList().Last();
                comboBox1.SelectedIndex = comboBox1.Items.IndexOf(_deviceName);
                _deviceType = DeviceController.getInstance().getWatchDevice(_deviceName).getWatchType();
                _deviceVersion = DeviceController.getInstance().getWatchDevice(_deviceName).getWatchVersion();
                _deviceUsage = DeviceController.getInstance().getWatchDevice(_deviceName).getWatchUsage();
            }
            else
            {
                _deviceName = "";
                _deviceType = "";
                _deviceVersion = "";
                _deviceUsage = -1;
            }
            refresh();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void setDeviceInfo(string type, string version)
        {
            _deviceType = type;
            _deviceVersion = version;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SetMemoryProgress(int percent = 0)
        {
            _deviceUsage = percent;
            refresh();
        }

        public void SetBackgroundImage()
        {
            // Only R120 uses the Import_W background; GW770 and any other or empty type use
            // Import.
            if (_deviceType == "R120")
            {
                DlgBgImg = Properties.Resources.Import_W;
                return;
            }
            if (_deviceType == "GW770")
            {
                DlgBgImg = Properties.Resources.Import;
                return;
            }
            DlgBgImg = Properties.Resources.Import;
        }

        /// <summary>
        /// Called from refresh and from other threads through SetMemoryProgress, so it holds the
        /// instance lock while it reads _deviceUsage.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SetMemoryProgressImage()
        {
            var color = new Color();
            var margin = 0;
            var fullWidth = 232;
            var width = 0;
            var pixelsPerPercent = (fullWidth + margin) / 100.0;
            // A negative usage means no watch is selected: the bar is reset to its full 232-pixel
            // width in white and the percentage text is cleared.
            if (_deviceUsage < 0)
            {
                if (pictureBox2 != null)
                {
                    pictureBox2.BackColor = Color.White;
                    pictureBox2.Width = fullWidth + margin;
                    labMemory.Text = "";
                }
                return;
            }
            // The bar is 232 pixels wide, so each percent is 2.32 pixels, plus one extra step so
            // that 0 % still shows a sliver. For example, 50 % gives (int)(116 + 2.32) = 118
            // pixels, and 0 % gives 2 pixels.
            var x = (int)(pixelsPerPercent * _deviceUsage + pixelsPerPercent);
            // 100 % would come to 234 pixels, so the width is capped at the full 232.
            if (x > fullWidth + margin)
            {
                x = fullWidth + margin;
            }
            if (x - margin > 0)
            {
                width = x - margin;
            }
            else
            {
                width = x;
            }
            // Up to 50 % is green, 51 to 70 % is amber, and above 70 % is red. The 50 in the
            // second test never matters because the first branch already takes it.
            if (_deviceUsage <= 50)
            {
                color = Color.FromArgb(60, 180, 10);
            }
            else if (_deviceUsage >= 50 && _deviceUsage <= 70)
            {
                color = Color.FromArgb(250, 200, 50);
            }
            else if (_deviceUsage > 70)
            {
                color = Color.FromArgb(210, 10, 10);
            }
            pictureBox2.Width = width;
            pictureBox2.BackColor = color;

            labMemory.Text = _deviceUsage + " % ";
        }

        public void SetImageButton()
        {
            pictureBox1.BackgroundImage = Properties.Resources.X;
            UIController.getUIs().AddPicEvent(pictureBox1, Properties.Resources.X_on, Properties.Resources.X, Properties.Resources.X_down, Properties.Resources.X_on);
            pictureBox4.BackgroundImage = Properties.Resources.LabMsg;
            btnSetting.BackgroundImage = Properties.Resources.P_preference;
            UIController.getUIs().AddPicEvent(btnSetting, Properties.Resources.P_preference_on, Properties.Resources.P_preference, Properties.Resources.P_preference_down, Properties.Resources.P_preference_on);
            btnBack.BackgroundImage = Properties.Resources.P_Logout;
            UIController.getUIs().AddBtnEvent(btnBack, Properties.Resources.P_Logout_on, Properties.Resources.P_Logout, Properties.Resources.P_Logout_down, Properties.Resources.P_Logout_on);
            btnDeleteAll.BackgroundImage = Properties.Resources.P_Delete;
            UIController.getUIs().AddBtnEvent(btnDeleteAll, Properties.Resources.P_Delete_on, Properties.Resources.P_Delete, Properties.Resources.P_Delete_down, Properties.Resources.P_Delete_on);
        }

        /// <summary>
        /// btnDeleteAll and btnDeleteAll_2 occupy the same spot. The enabled state is shown by
        /// bringing btnDeleteAll to the front; otherwise btnDeleteAll_2 shows the greyed image.
        /// Delete is offered only when a port is present and usage is known (not -1).
        /// </summary>
        public void SetSyncButton(bool flag = true, bool setSubComponetFlag = false)
        {
            if (flag && DeviceController.getInstance().getWatchPortList().Count != 0)
            {
                btnSync.BackgroundImage = Properties.Resources.P_import_data;
                UIController.getUIs().AddPicEvent(btnSync, Properties.Resources.P_import_data_on, Properties.Resources.P_import_data, Properties.Resources.P_import_data_down, Properties.Resources.P_import_data_on);
                btnSync.Enabled = true;
                if (_deviceUsage != -1)
                {
                    btnDeleteAll.BackgroundImage = Properties.Resources.P_Delete;
                    UIController.getUIs().AddBtnEvent(btnDeleteAll, Properties.Resources.P_Delete_on, Properties.Resources.P_Delete, Properties.Resources.P_Delete_down, Properties.Resources.P_Delete_on);
                    btnDeleteAll.Enabled = true;
                    btnDeleteAll.Visible = true;
                    btnDeleteAll_2.Visible = false;
                    btnDeleteAll.BringToFront();
                    return;
                }
                btnDeleteAll.BackgroundImage = Properties.Resources.P_Disdelete;
                btnDeleteAll_2.BackgroundImage = Properties.Resources.P_Disdelete;
                btnDeleteAll.Enabled = false;
                btnDeleteAll.Visible = false;
                btnDeleteAll_2.Visible = true;
                btnDeleteAll_2.BringToFront();
                return;
            }
            // No watch is connected, or the caller asked for the disabled look. Import is turned
            // off and the firmware-update picture on the preference form is also greyed.
            btnDeleteAll.BackgroundImage = Properties.Resources.P_Disdelete;
            btnDeleteAll_2.BackgroundImage = Properties.Resources.P_Disdelete;
            btnDeleteAll_2.BringToFront();
            btnSync.BackgroundImage = Properties.Resources.P_import_data_off;
            UIController.getUIs().preferenceFormUI.picUpdateFW.BackgroundImage = Properties.Resources.P_Updata_Gowatch_off;
            btnSync.Enabled = false;
            btnDeleteAll.Enabled = false;
            btnDeleteAll.Visible = false;
            btnDeleteAll_2.Visible = true;
            btnDeleteAll_2.BringToFront();
        }

        private void btnSync_Click(object sender, EventArgs e)
        {
            // The position is saved so the next form can open where this one was.
            UIController.getUIs().setFormLocation(Location);
            Hide();
            UIController.getUIs().ShowStatsForm();
            Cursor.Current = Cursors.WaitCursor;
            // The progress bar is scaled to the whole flash size before syncData starts filling
            // it.
            UIController.getUIs().msgFormUI.progressBar1.Maximum = Globals.values.FLASH_MEMORY_SIZE;
            UIController.getUIs().msgFormUI.progressBar1.Value = 0;
            DeviceController.getInstance().getWatchDevice(_deviceName).syncData();
        }

        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            UIController.getUIs().setDeviceName(((ComboBox)sender).Text);
        }

        private void btnSetting_Click(object sender, EventArgs e)
        {
            UIController.getUIs().setFormLocation(Location);
            Hide();
            UIController.getUIs().preferenceFormUI.Show();
            UIController.getUIs().preferenceFormUI.Activate();
        }

        private void btnBack_Click(object sender, EventArgs e)
        {
            UIController.getUIs().setFormLocation(Location);
            // A gid of 0 clears the logged-in profile before the login form is shown again.
            Globals.values.profileData.gid = 0;
            Hide();
            UIController.getUIs().loginFormUI.clearSocialNetworkInfo();
            UIController.getUIs().loginFormUI.refresh();
            UIController.getUIs().loginFormUI.Show();
            UIController.getUIs().loginFormUI.Activate();
        }

        private void btnUpload_Click(object sender, EventArgs e)
        {
            UIController.getUIs().setFormLocation(Location);
            Hide();
            UIController.getUIs().ShowStatsForm();
            ServerController.servers.evravexServer.UploadInit();
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Closing this window ends the whole application, not just the form.
            Application.Exit();
        }

        private void pictureBox1_Click(object sender, EventArgs e)
        {
            System.Threading.Thread.Sleep(50);
            // Environment.Exit ends the process at once.
            Environment.Exit(0);
            Close();
        }

        private void btnDeleteAll_Click(object sender, EventArgs e)
        {
            Cursor = Cursors.WaitCursor;
            // Both delete and import are greyed before the modal confirm, so they cannot be
            // started again while the dialog is open.
            SetSyncButton(flag: false);
            btnDeleteAll.Visible = false;
            btnDeleteAll_2.Visible = true;
            btnDeleteAll_2.BringToFront();
            int result = UIController.getUIs().showConfirmMessage(UIController.getUIs().mainFormUI, L10n.getL10nStr("DeleteAllRecordConfirm"), L10n.getL10nStr("ProductionName"));
            // showConfirmMessage returns 1 only when the user confirms. Any other result just
            // restores the buttons.
            if (result == 1)
            {
                var watchDevice = DeviceController.getInstance().getWatchDevice(_deviceName);
                if (watchDevice != null)
                {
                    // Device searching is paused while the watch is queried and erased. It is
                    // resumed on both the success and failure paths.
                    DeviceController.getInstance().pauseSearch();
                    watchDevice.queryDevInfo();
                    bool erased = watchDevice.eraseMemory();
                    // Re-reading the memory info after the erase lets the usage bar reflect the
                    // emptied memory.
                    watchDevice.queryMemoryInfo();
                    // A failed erase, or a name cleared meanwhile by unsetDeviceName, is reported
                    // as the device not being found.
                    if (_deviceName != "" && erased)
                    {
                        SetSyncButton();
                        UIController.getUIs().showMessage(UIController.getUIs().mainFormUI, L10n.getL10nStr("DeleteAllRecord"), L10n.getL10nStr("ProductionName"));
                    }
                    else
                    {
                        SetSyncButton();
                        UIController.getUIs().showMessage(UIController.getUIs().mainFormUI, L10n.getL10nStr("CantFindDevice"), L10n.getL10nStr("ProductionName"));
                    }
                    DeviceController.getInstance().resumeSearch();
                }
                else
                {
                    SetSyncButton();
                    UIController.getUIs().showMessage(UIController.getUIs().mainFormUI, L10n.getL10nStr("CantFindDevice"), L10n.getL10nStr("ProductionName"));
                }
            }
            else
            {
                SetSyncButton();
            }
            // The wait cursor is reset on every path, including a cancelled confirm.
            Cursor = Cursors.Default;
        }

        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ServerController.servers.evravexServer.ToEvraVex("");
        }

        private void btnDeleteAll_2_Click(object sender, EventArgs e)
        {
            SetSyncButton(flag: false);
        }

        private void btnDeleteAll_2_Click_1(object sender, EventArgs e)
        {
            Cursor = Cursors.WaitCursor;
            SetSyncButton(flag: false);
            // This handler only asks for confirmation and restores the buttons when the answer is
            // not Yes. It erases nothing.
            var result = MessageBox.Show(this, L10n.getL10nStr("DeleteAllRecordConfirm"), L10n.getL10nStr("ProductionName"), MessageBoxButtons.YesNo);
            if (result != DialogResult.Yes)
            {
                SetSyncButton();
            }
            Cursor = Cursors.Default;
        }

        private void btnJump_Click(object sender, EventArgs e)
        {
            DeviceController.getInstance().getWatchDevice(_deviceName).jumpBack();
        }
    }
}
