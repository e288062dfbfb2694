/*
 * Shows the preferences window for the selected watch: it lists the languages, offers a program
 * version check and a firmware upgrade, and returns to the main form. Device state lives in four
 * fields that setDeviceName and unsetDeviceName fill from DeviceController; both then call
 * refresh, which reapplies the language strings, button images, the firmware button's enabled
 * state and the background. A language picked in the combo box becomes L10n.CurrentLang and is
 * written to the ini file. The list is then rebuilt with its handler detached, so the rebuild
 * cannot trigger the handler again. The program version check runs on a worker thread and asks its
 * question through the form's own thread.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

namespace RunWatch
{
    public partial class PreferenceForm : BaseForm
    {
        /// <summary>
        /// An empty string means no device is selected; btnUpgrade_Click tests for that value
        /// before it touches DeviceController.
        /// </summary>
        private string _deviceName;
        /// <summary>
        /// SetBackgroundImage matches this value to pick the dialog background; it is empty when no
        /// device is selected.
        /// </summary>
        private string _deviceType;
        private string _deviceVersion;
        /// <summary>
        /// Holds the last worker started by btnSync_Click; each click replaces it with a new
        /// thread.
        /// </summary>
        private Thread _selfUpgradeBackground;
        /// <summary>
        /// -1 marks the no-device state and is always set together with the empty name, type and
        /// version.
        /// </summary>
        private int _deviceUsage;

        /// <summary>
        /// Starts in the no-device state; the fields are filled later through setDeviceName or
        /// unsetDeviceName.
        /// </summary>
        public PreferenceForm()
        {
            this.InitializeComponent();
            this._deviceName = "";
            this._deviceType = "";
            this._deviceVersion = "";
            this._deviceUsage = -1;
            this.Icon = RunWatch.Properties.Resources.icon;
        }
        /// <summary>
        /// Reapplies everything that depends on the language or the device: localized text first,
        /// then hover images, then the firmware button state from the port list, then the
        /// background chosen from _deviceType. It is called after every device or language change.
        /// </summary>
        public void refresh()
        {
            L10n.SwitchLanguage(this, L10n.CurrentLang);
            SetImageButton();
            SetSyncButton();
            SetBackgroundImage();
        }

        /// <summary>
        /// Synchronized locks on this instance, so calls from different threads fill the four
        /// device fields one after another. Nothing changes, and refresh is skipped, when the name
        /// equals the current one or DeviceController does not know it; calling twice with the same
        /// name refreshes only once.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void setDeviceName(string deviceName)
        {

            if (this._deviceName != deviceName && DeviceController.getInstance().isDeviceExisted(deviceName))
            {
                this._deviceName = deviceName;
                this._deviceType = DeviceController.getInstance().getWatchDevice(this._deviceName).getWatchType();
                this._deviceVersion = DeviceController.getInstance().getWatchDevice(this._deviceName).getWatchVersion();
                this._deviceUsage = DeviceController.getInstance().getWatchDevice(this._deviceName).getWatchUsage();
                this.refresh();

            }
        }

        /// <summary>
        /// The argument is not read. The form falls back to the last entry of the port list, or to
        /// the no-device state when the list is empty, and refreshes in both cases.
        /// </summary>
        public void unsetDeviceName(string deviceName)
        {
            if ((DeviceController.getInstance().getWatchPortList().Count) != 0)
            {
                this._deviceName = DeviceController.getInstance().getWatchPortList().Last();
                this._deviceType = DeviceController.getInstance().getWatchDevice(this._deviceName).getWatchType();
                this._deviceVersion = DeviceController.getInstance().getWatchDevice(this._deviceName).getWatchVersion();
                this._deviceUsage = DeviceController.getInstance().getWatchDevice(this._deviceName).getWatchUsage();

            }
            else
            {
                this._deviceName = "";
                this._deviceType = "";
                this._deviceVersion = "";
                this._deviceUsage = -1;
            }
            this.refresh();
        }

        /// <summary>
        /// Only the first device type gets the alternate background. The second type and every
        /// other value, including the empty no-device type, get the default image.
        /// </summary>
        public void SetBackgroundImage()
        {
            if (this._deviceType == "R120")
            {
                this.DlgBgImg = RunWatch.Properties.Resources.Preference_W;
            }
            else if (this._deviceType == "GW770")
            {
                this.DlgBgImg = RunWatch.Properties.Resources.Preference;
            }else
                this.DlgBgImg = RunWatch.Properties.Resources.Preference;
        }

        /// <summary>
        /// Resets each control's resting image and registers its hover, normal and pressed images
        /// with UIController. btnBack is a Button, so it goes through AddBtnEvent instead of
        /// AddPicEvent.
        /// </summary>
        private void SetImageButton()
        {
             this.btnClose.BackgroundImage = RunWatch.Properties.Resources.X;
            UIController.getUIs().AddPicEvent(btnClose, RunWatch.Properties.Resources.X_on, RunWatch.Properties.Resources.X, RunWatch.Properties.Resources.X_down, RunWatch.Properties.Resources.X_on);

            this.picChkVer.BackgroundImage = RunWatch.Properties.Resources.P_New_Version;
            UIController.getUIs().AddPicEvent(picChkVer, RunWatch.Properties.Resources.P_New_Version_on, RunWatch.Properties.Resources.P_New_Version, RunWatch.Properties.Resources.P_New_Version_down, RunWatch.Properties.Resources.P_New_Version_on);

            this.btnBack.BackgroundImage = RunWatch.Properties.Resources.P_back;
            UIController.getUIs().AddBtnEvent(btnBack, RunWatch.Properties.Resources.P_back_on, RunWatch.Properties.Resources.P_back, RunWatch.Properties.Resources.P_back_down, RunWatch.Properties.Resources.P_back_on);
        }
        /// <summary>
        /// The firmware button is enabled only while at least one watch port is listed. With none,
        /// it is disabled and shows its greyed image, so clicks cannot reach btnUpgrade_Click.
        /// </summary>
        public void SetSyncButton()
        {
            if (DeviceController.getInstance().getWatchPortList().Count != 0)
                {
                    this.picUpdateFW.BackgroundImage = RunWatch.Properties.Resources.P_Updata_Gowatch;
                    UIController.getUIs().AddPicEvent(picUpdateFW, RunWatch.Properties.Resources.P_Updata_Gowatch_on, RunWatch.Properties.Resources.P_Updata_Gowatch, RunWatch.Properties.Resources.P_Updata_Gowatch_down, RunWatch.Properties.Resources.P_Updata_Gowatch_on);
                    this.picUpdateFW.Enabled = true;
            }
            else
            {
                this.picUpdateFW.Enabled = false;
                this.picUpdateFW.BackgroundImage = RunWatch.Properties.Resources.P_Updata_Gowatch_off;
            }
        }
        /// <summary>
        /// Each entry shows the localized name and keeps the language code as its value; the lookup
        /// key swaps hyphens for underscores, so the code zh-tw is looked up as zh_tw. Setting Text
        /// to the current language's name raises TextChanged, so callers guard this with init or by
        /// detaching the handler.
        /// </summary>
        private void RefreshCombolItem()
        {
            this.comboxLang.Items.Clear();
            foreach (string item in Globals.values.languages)
            {
                comboxLang.Items.Add(new Item(L10n.getL10nStr(item.Replace("-", "_")), item));
                this.comboxLang.DisplayMember = "Name";
                this.comboxLang.ValueMember = "Value";
                if (item == L10n.CurrentLang)
                {
                    comboxLang.Text = L10n.getL10nStr(item.Replace("-", "_"));
                }
            }
        }
        /// <summary>
        /// init is true while the list is filled, so the Text assignment inside RefreshCombolItem
        /// does not count as a user choice and nothing is written to the ini file.
        /// </summary>
        private void PreferenceForm_Load(object sender, EventArgs e)
        {
            this.ShowInTaskbar = true;
            init = true;
            RefreshCombolItem();
            init = false;
            this.refresh();
            this.Show();
        }

        /// <summary>
        /// Hands this form's position to UIController before hiding, then refreshes the main form
        /// and brings it to the front, so the two forms swap in place.
        /// </summary>
        private void btnBack_Click(object sender, EventArgs e)
        {
            UIController.getUIs().setFormLocation(this.Location);
            this.Hide();
            UIController.getUIs().mainFormUI.refresh();
            UIController.getUIs().mainFormUI.Show();
            UIController.getUIs().mainFormUI.Focus();
            UIController.getUIs().mainFormUI.Activate();
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            // Ends the whole process at once with exit code 0, not only this form.
            Environment.Exit(0);
        }

        /// <summary>
        /// Set only during PreferenceForm_Load; comboxLang_TextChanged ignores events while it is
        /// true.
        /// </summary>
        bool init = false;
        /// <summary>
        /// Combo box entry: Name is displayed through DisplayMember and ToString, and Value is the
        /// language code stored in L10n.CurrentLang and the ini file.
        /// </summary>
        class Item
        {
            public string Name;
            public string Value;

            public Item(string name, string value)
            {
                Name = name; Value = value;
            }

            public override string ToString()
            {
                // Generates the text shown in the combo box
                return Name;
            }
        }

        private void comboxLang_TextChanged(object sender, EventArgs e)
        {


            if (!init)
            {
                // Detached first because RefreshCombolItem below sets Text again, and with the
                // handler attached that would re-enter this method. It is reattached at the end.
                comboxLang.TextChanged -= new System.EventHandler(this.comboxLang_TextChanged);
                Item item = (Item)comboxLang.SelectedItem;
                string value = item.Value;
                L10n.CurrentLang = value;
                refresh();
                // Saved under section user, key language, which is the same key SelectDeviceForm
                // reads at startup.
                IniFile ini = new IniFile(Globals.values.SYSINFO, false);
                ini.IniWriteValue("user", "language", value);
                RefreshCombolItem();
                comboxLang.TextChanged += new System.EventHandler(this.comboxLang_TextChanged);
            }
        }
        private void comboxLang_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Mono raises no TextChanged when an entry of a DropDownList is picked.
            Item item = comboxLang.SelectedItem as Item;
            // Comparing with CurrentLang skips a choice that is already applied. The null check
            // covers the moment when Items.Clear leaves nothing selected.
            if (item != null && item.Value != L10n.CurrentLang)
                comboxLang_TextChanged(sender, e);
        }

        /// <summary>
        /// Closing this window stops the message loop for the whole application.
        /// </summary>
        private void PreferenceForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            Application.Exit();
        }

        private void linkLabel3_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ServerController.servers.evravexServer.ToEvraVex("");
        }


        private void btnSync_Click(object sender, EventArgs e)
        {
            // The version check goes to the server, so it runs on a background thread to keep the
            // window responsive; IsBackground lets the process exit without waiting for it.
            _selfUpgradeBackground = new Thread(new ThreadStart(_startUpgrade));
            _selfUpgradeBackground.IsBackground = true;
            _selfUpgradeBackground.Start();


        }
        /// <summary>
        /// Runs off the UI thread; the message box is owned by this form, shown on the form's own
        /// thread, and the download starts only after the user answers Yes.
        /// </summary>
        private void _startUpgrade()
        {
            Cursor.Current = Cursors.WaitCursor;
            VersionData vd = ServerController.servers.evravexServer.CheckVersion(0);

            // Any difference from APP_VERSION, older or newer, counts as an update, as long as the
            // server returned a non-empty url.
            if (vd.number != Globals.values.APP_VERSION && vd.url != "")
            {
                DialogResult answer = (DialogResult)Invoke(new Func<DialogResult>(() => MessageBox.Show(this, string.Format(L10n.getL10nStr("NewVerMsg"), vd.number), L10n.getL10nStr("NewVerTitle"), MessageBoxButtons.YesNo)));
                if (answer == DialogResult.Yes)
                {
                    // After Yes, the change log opens, device search is paused and stopped, and
                    // then the package at zipUrl is downloaded.
                    EvraVexAPI.gotoUrl(vd.changeLog);
                    RunWatch.DeviceController.getInstance().pauseSearch();
                    RunWatch.DeviceController.getInstance().stopSearch();
                    ServerController.servers.evravexServer.DownloadURL(vd.zipUrl);
                }
            }
        }

        /// <summary>
        /// Handles three cases in order. In DEV mode with the development upgrade file present, the
        /// firmware is flashed directly; otherwise a selected device runs
        /// CheckUpgradeFirmware(true); with no device, a message is shown and logged. Any exception
        /// ends in the same message, with its text added to the log.
        /// </summary>
        public void btnUpgrade_Click(object sender, EventArgs e)
        {
            try
            {
                if (_deviceName != "" && Globals.values.DEV && System.IO.File.Exists(Globals.values.UPGRADE_FILE_DEV))
                {
                    DeviceController.getInstance().getWatchDevice(_deviceName).upgradeFirmware();
                }
                else if (_deviceName != "")
                {
                     DeviceController.getInstance().getWatchDevice(_deviceName).CheckUpgradeFirmware(true);
                }
                else
                {
                    UIController.getUIs().showMessage(UIController.getUIs().preferenceFormUI, L10n.getL10nStr("CantFindDevice"), L10n.getL10nStr("ProductionName"));
                    Log.logger.error("Cannot get devices");
                }
            }
            catch (Exception ex)
            {
                UIController.getUIs().showMessage(UIController.getUIs().preferenceFormUI, L10n.getL10nStr("CantFindDevice"), L10n.getL10nStr("ProductionName"));
                Log.logger.error("[btnUpgrade] Cannot get devices" + ex.Message);
            }
        }

        private void linkLabel2_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ServerController.servers.evravexServer.ToEvraVex("");
        }
    }
}
