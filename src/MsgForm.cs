using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace RunWatch
{
    /// <summary>
    /// The status window that sync, upload and firmware upgrade drive: a step text, a progress
    /// bar and the back button that shows when the work is over.
    /// </summary>
    public partial class MsgForm : BaseForm
    {
        private string _deviceName;
        private string _deviceType;
        private bool _backToMain;

        public MsgForm()
        {
            InitializeComponent();
            _deviceName = "";
            _deviceType = "";
            _backToMain = true;
            CheckForIllegalCrossThreadCalls = false;
        }

        public void refresh()
        {
            L10n.SwitchLanguage(this, L10n.CurrentLang);
            btnBack.BackgroundImage = Properties.Resources.P_back;
            DlgBgImg = _deviceType == "R120" ? Properties.Resources.Import_W : Properties.Resources.Import;
        }

        /// <summary>
        /// Starts a new piece of work: empty text and bar, no back button. backToMain false (a
        /// watch left in its boot loader, before login) makes Back return to the login form.
        /// </summary>
        public void initialStatus(bool backToMain)
        {
            _backToMain = backToMain;
            syncLab.Text = "";
            progressBar1.Value = 0;
            progressBar1.Visible = true;
            btnBack.Visible = false;
        }

        public void showBackBtn()
        {
            btnBack.Visible = true;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void setDeviceName(string deviceName)
        {
            if (_deviceName != deviceName && DeviceController.getInstance().isDeviceExisted(deviceName))
            {
                _deviceName = deviceName;
                _deviceType = DeviceController.getInstance().getWatchDevice(deviceName).getWatchType();
            }
        }

        public void unsetDeviceName(string deviceName)
        {
            if (_deviceName == deviceName)
            {
                _deviceName = "";
                _deviceType = "";
            }
        }

        private void btnBack_Click(object sender, EventArgs e)
        {
            UIController.getUIs().setFormLocation(Location);
            if (_backToMain)
            {
                UIController.getUIs().backToMainForm();
            }
            else
            {
                UIController.getUIs().backToLoginForm();
            }
        }

        private void linkLabel3_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ServerController.servers.evravexServer.ToEvraVex("");
        }
    }
}
