/*
 * Drives the login window: it restores a saved account, chooses language and region, checks for a
 * newer version, and then signs in by password or through a social web login. LoginForm_Load reads
 * the ini file and registry, sets up the UI and then starts the background worker. When that
 * worker completes without being cancelled, it may trigger either the password login or the social
 * login automatically. Both login paths first wait for DeviceController to allow login. They then
 * compare legal and all watch port counts, and only proceed when those agree. Shared state lives
 * in Globals.values, in the ini file and in registry values written through RegTable.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using RunWatch.Properties;
using System.Runtime.InteropServices; //need for DllImport
using System.IO;
using System.Security.Principal;


namespace RunWatch
{
    //**********************************************************************
    public partial class LoginForm : BaseForm
    {
        /// <summary>
        /// WinINet call used only by clearSocialNetworkInfo. It passes a null handle and
        /// INTERNET_OPTION_END_BROWSER_SESSION, which ends the process's browser session and drops
        /// its session cookies.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int lpdwBufferLength);
        private const int INTERNET_OPTION_END_BROWSER_SESSION = 42;
        /// <summary>
        /// Cleared on the first successful login of either kind, password or social.
        /// </summary>
        bool firstLogin = true;
        /// <summary>
        /// Runs the version check from LoginForm_Load. Its completion handler decides whether an
        /// automatic login follows.
        /// </summary>
        public BackgroundWorker bw = new BackgroundWorker();
        /// <summary>
        /// Holds the saved account under key "468512" in section "user", plus the "language" and
        /// "china" settings.
        /// </summary>
        public IniFile ini = new IniFile(Globals.values.SYSINFO, false);

        //**************************************************************************************
        public LoginForm()
        {
            InitializeComponent();
            CheckForIllegalCrossThreadCalls = false; // for worker thread to update global objects
            // Device search starts at construction, so canLogin has time to become true before a
            // login attempt polls it.
            DeviceController.getInstance().startSearch();

            this.bw.WorkerReportsProgress = true;
            this.bw.WorkerSupportsCancellation = true;
            // Worker handlers are attached once here. LoginForm_Load must not run RunWorkerAsync
            // again while the worker is still busy.
            this.bw.DoWork += new DoWorkEventHandler(bw_DoWork);
            this.bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
        }

        /// <summary>
        /// Re-applies the current language to every control, then resets the image buttons, which
        /// also re-evaluates the region-dependent icons.
        /// </summary>
        public void refresh()
        {
            L10n.SwitchLanguage(this, L10n.CurrentLang);
            SetImageButton();
        }

        /// <summary>
        /// Sets each image button's resting image and registers its alternate images with
        /// UIController. It then picks the region switch images from isChinaVersion: international
        /// mode shows the first social button and China mode hides it. It is called on load, by
        /// refresh, and after each region toggle, so it must stay repeatable.
        /// </summary>
        public void SetImageButton()
        {
            pictureBox1.BackgroundImage = RunWatch.Properties.Resources.X;
            UIController.getUIs().AddPicEvent(pictureBox1, Resources.X_on, Resources.X, Resources.X_down, Resources.X_on);

            loginBtn.BackgroundImage = RunWatch.Properties.Resources.P_Login;
            UIController.getUIs().AddBtnEvent(loginBtn, Resources.P_Login_on, Resources.P_Login, Resources.P_Login_down, Resources.P_Login_on);

            pb_social_fb.BackgroundImage = RunWatch.Properties.Resources.fb_icon;
            UIController.getUIs().AddPicEvent(pb_social_fb, Resources.fb_hover, Resources.fb_icon, Resources.fb_hover, Resources.fb_icon);

            pb_social_qq.BackgroundImage = RunWatch.Properties.Resources.qq_icon;
            UIController.getUIs().AddPicEvent(pb_social_qq, Resources.qq_hover, Resources.qq_icon, Resources.qq_hover, Resources.qq_icon);

            pb_social_wb.BackgroundImage = RunWatch.Properties.Resources.webo_icon;
            UIController.getUIs().AddPicEvent(pb_social_wb, Resources.weibo_hover, Resources.webo_icon, Resources.weibo_hover, Resources.webo_icon);

            if (!Globals.values.isChinaVersion)
            {
                // International
                pBoxIntChinaBtn.BackgroundImage = RunWatch.Properties.Resources.int_to_china;
                UIController.getUIs().AddPicEvent(pBoxIntChinaBtn, Resources.int_to_china_on, Resources.int_to_china, Resources.int_to_china_down, Resources.int_to_china);

                pboxIntChinaIcon.BackgroundImage = RunWatch.Properties.Resources.icon_int;

                pb_social_fb.Show();
            }
            else
            {
                // China
                pBoxIntChinaBtn.BackgroundImage = RunWatch.Properties.Resources.china_to_int;
                UIController.getUIs().AddPicEvent(pBoxIntChinaBtn, Resources.china_to_int_on, Resources.china_to_int, Resources.china_to_int_down, Resources.china_to_int);

                pboxIntChinaIcon.BackgroundImage = RunWatch.Properties.Resources.icon_ch;

                pb_social_fb.Hide();
            }
        }

        //**************************************************************************************
        public bool IsUserAdministrator()
        {
            // Reports whether the current Windows identity is in the built-in Administrators role.
            // Any exception is logged and treated as not administrator.
            bool isAdmin;
            try
            {
                WindowsIdentity user = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(user);
                isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.logger.error(ex.Message);
                isAdmin = false;
            }
            catch (Exception ex)
            {
                Log.logger.error(ex.Message);
                isAdmin = false;
            }
            return isAdmin;
        }

        //**************************************************************************************
        private void LoginForm_Load(object sender, EventArgs e)
        {
            // App Version
            if (Globals.values.DEV)
            {
                // DEV builds show DevVersion, while release builds show APP_VERSION.
                VersionLab.Text = "Ver. " + Globals.values.DevVersion;
            }
            else
            {
                VersionLab.Text = "Ver. " + Globals.values.APP_VERSION;
            }

            // check process
            Process[] processes = Process.GetProcessesByName("MelreZo");

            //App temp (cache file) folder
            Globals.functions.setBaseTempFolder();

            // read ini
            string encryptedValue = ini.IniReadValue("user", "468512");
            // An empty value means no account was saved. In that case both boxes stay blank and
            // their placeholder pictures are shown later.
            if (encryptedValue != "")
            {
                accountTxt.Text = EncDec.Decrypt(encryptedValue, Globals.values.uniqueKey);
                // The password comes from the registry value that loginBtn_Click writes after a
                // successful login, decrypted with the same uniqueKey.
                pwdTxt.Text = EncDec.Decrypt(RegTable.GetRegistData("Application Code"), Globals.values.uniqueKey);
            }

            // language
            string lan = "zh-tw";
            string iniLanguage = ini.IniReadValue("user", "language");
            string iniChina = ini.IniReadValue("user", "china");
            
            // is china
            if (iniChina == "true")
                Globals.values.isChinaVersion = true;
            else
            {
                // Any value other than "true", including a missing one, selects international mode
                // and writes "false" back, so the key always exists afterwards.
                Globals.values.isChinaVersion = false;
                ini.IniWriteValue("user", "china", "false");
            }
            

            // First run, with no saved language. Resources are loaded early so the
            // duplicate-instance warning can be localized, and InitForm then asks for the
            // language, which is saved for later runs.
            if (iniLanguage == "")
            {
                lan = iniLanguage;
                L10n.CurrentLang = lan;
                L10n.SetResources();
                // More than one process with that name means another copy is already running, so
                // this one closes before the first-run dialog appears.
                if (processes.Length > 1)
                {
                    MessageBox.Show(L10n.getL10nStr("PreventReopenPorgram")
                        , L10n.getL10nStr("ProductionName")
                        , MessageBoxButtons.OK
                        , MessageBoxIcon.Warning);
                    Close();
                    return;
                }
                else{
                    InitForm init = new InitForm();
                    init.ShowDialog();
                    lan = init.returnValue;
                    ini.IniWriteValue("user", "language", lan);
                }
            }
            else
            {
                lan = iniLanguage;
            }
            
            // Both branches arrive here with the final language, and the resources are reloaded
            // for it.
            L10n.CurrentLang = lan;
            L10n.SetResources();

            //serialPort.dat
            string filepath = Globals.values.WRITE_DIR + "serialPort.log";
            if (File.Exists(filepath))
            {
                // The serial port log from an earlier run is removed at every start.
                File.Delete(filepath);
            }

            //log
            Log.logger.info("--------------------------------");

            // windows position
            this.Location = new Point(200, 200);

            // Repeats the duplicate-instance check for runs that skip the first-run branch, where
            // the earlier check is not reached.
            if (processes.Length > 1)
            {
                MessageBox.Show(L10n.getL10nStr("PreventReopenPorgram")
                    , "EvraVex Run!"
                    , MessageBoxButtons.OK
                    , MessageBoxIcon.Warning);
                Close();
                return;
            }
            L10n.SwitchLanguage(this, lan);
            //imageButton
            SetImageButton();
            //textBox
            if ((accountTxt.Text) != "")
            {
                // Each picture box sits over its text box as a placeholder. The real box is shown
                // only when it already holds saved text.
                pictureBox2.Visible = false;
                accountTxt.Visible = true;
            }
            else
            {
                pictureBox2.Visible = true;
                accountTxt.Visible = false;
            }
            if ((pwdTxt.Text) != "")
            {
                pictureBox3.Visible = false;
                pwdTxt.Visible = true;
            }
            else
            {
                pictureBox3.Visible = true;
                pwdTxt.Visible = false;
            }
            Show();
            Activate();
            // Stores the position so the main form can later open where this form is.
            UIController.getUIs().setFormLocation(Location);
            // The version check starts only after the form is visible and activated.
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on the worker thread. It contacts the server for version data and sets e.Cancel to
        /// tell the completion handler whether auto-login should be skipped.
        /// </summary>
        public void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;

            if ((worker.CancellationPending == true))
            {
                e.Cancel = true;
                return;
            }

            //Software Version
            VersionData version = ServerController.servers.evravexServer.CheckVersion(1);

            // An update is offered only when the server's version number differs from APP_VERSION
            // and it supplies a non-empty url.
            if (version.number != Globals.values.APP_VERSION && version.url != "")
            {
                // The form's own thread shows the dialog that the form owns.
                DialogResult r = (DialogResult)Invoke(new Func<DialogResult>(() => MessageBox.Show(
                        this,
                        String.Format(L10n.getL10nStr("NewVerMsg"), version.number),
                        L10n.getL10nStr("NewVerTitle"),
                        MessageBoxButtons.YesNo
                )));
                // Accepting opens the change log, pauses one second, and then starts the zip
                // download. Cancel becomes true, so no automatic login follows.
                if (r == DialogResult.Yes)
                {
                    EvraVexAPI.gotoUrl(version.changeLog);
                    Thread.Sleep(1000);
                    ServerController.servers.evravexServer.DownloadURL(version.zipUrl);
                    e.Cancel = true;
                    return;
                }else{
                    e.Cancel = false;
                }
            }
        }

        /// <summary>
        /// Runs after the worker finishes. Cancelled is true only when the update was accepted, and
        /// in that case nothing else happens.
        /// </summary>
        public void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled == true)
            {
                return;
            }
            else
            {
                // A saved password longer than 4 characters triggers the password login. For
                // example, a 5-character password clicks the button, but a 4-character one does
                // not.
                if (pwdTxt.Text.Length >4 )
                {
                    loginBtn.PerformClick();
                }

                // A social login runs only while a social token is present. Password login clears
                // the token after it succeeds, so this check is false after a successful password
                // login.
                if (!String.IsNullOrEmpty(Globals.values._LoginToken))
                {
                    autoSocialNetworkLogin();
                }
            }
        }

        //**************************************************************************************
        private void button1_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        //**************************************************************************************
        private void linkLabel2_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            EvraVexAPI.gotoUrl(ServerController.servers.evravexServer.evraVexServer + "/register");
        }

        // get passowrd
        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            EvraVexAPI.gotoUrl(ServerController.servers.evravexServer.evraVexServer + "/forget");
        }

        //**************************************************************************************
        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        //**************************************************************************************
        private void loginBtn_Click(object sender, EventArgs e)
        {
            string pwd = pwdTxt.Text;
            string account = accountTxt.Text;
            // The wait loop below blocks the UI thread, so the cursor and the disabled button are
            // the only feedback during it.
            Cursor.Current = Cursors.WaitCursor;
            loginBtn.Enabled = false;

            // Polls canLogin every sleepWhenProcess milliseconds and stops once the total reaches
            // waitLoginThreshold. For example, a 100 ms step with a 3000 ms threshold gives at
            // most 30 polls, and the code then continues even if canLogin is still false.
            int t = 0;
            while (DeviceController.getInstance().canLogin == false)
            {
                Thread.Sleep(Globals.values.sleepWhenProcess);
                t = t + Globals.values.sleepWhenProcess;
                if (t >= Globals.values.waitLoginThreshold)
                    break;
            }

            int legal_wid_port_num = DeviceController.getInstance().getWatchPortList().Count;
            int all_wid_port_num = DeviceController.getInstance().getAllWatchPortList().Count;

            // The login is tried only when every detected watch port is legal, and either
            // loginCheck is off or exactly one legal port exists. With loginCheck off, zero ports
            // also pass here, so the no-device prompt below only appears when loginCheck is on.
            if (all_wid_port_num == legal_wid_port_num && (Globals.values.loginCheck == false || legal_wid_port_num == 1))
            {
                if (ServerController.servers.evravexServer.Login(account, pwd))
                {
                    if (firstLogin)
                    {
                        firstLogin = false;
                    }

                    // Pending UI messages are processed before this form hides and the main form
                    // shows.
                    Application.DoEvents();

                    UIController.getUIs().setFormLocation(Location);
                    this.Hide();
                    UIController.getUIs().mainFormUI.Show();
                    UIController.getUIs().mainFormUI.Activate();

                    //如果登入成功，就把帳號和密碼寫到檔案儲存 
                    ini.IniWriteValue("user", "468512", EncDec.Encrypt(account, Globals.values.uniqueKey));

                    // Stored together with the account written above. LoginForm_Load reads both
                    // back on the next start.
                    RegTable.SetRegistData("Application Code", EncDec.Encrypt(pwdTxt.Text, Globals.values.uniqueKey));

                    // Drops any stored social login state after a password login, so the next
                    // start does not also try a social login.
                    clearSocialNetworkInfo();
                }

                // Logged after every attempt in this branch, whether or not the server accepted
                // it.
                Log.logger.info(String.Format("Login Account : {0}", account));
            }
            else if (all_wid_port_num == legal_wid_port_num && legal_wid_port_num == 0 )
            {
                // Reached when loginCheck is on and no watch is connected. A result of 1 from the
                // custom message opens the download page.
                int result = UIController.getUIs().showCustomMessage(UIController.getUIs().loginFormUI, L10n.getL10nStr("LoginWithoutDevices"), L10n.getL10nStr("GoToDownload"), L10n.getL10nStr("ProductionName"));
                if (result == 1)
                {
                    EvraVexAPI.gotoUrl(Globals.values.downloadPage);
                }
            }
            else if (all_wid_port_num != legal_wid_port_num && all_wid_port_num == 1)
            {
                // Exactly one port exists but it is not in the legal list, so that device gets a
                // firmware upgrade check. Index 0 is valid because the count is 1.
                DeviceController.getInstance().getWatchDevice(DeviceController.getInstance().getAllWatchPortList()[0]).CheckUpgradeFirmware(true);
            }
            else if (all_wid_port_num > 1)
            {
                // More than one port exists, either with some not legal, or all legal while
                // loginCheck demands exactly one.
                UIController.getUIs().showMessage(UIController.getUIs().loginFormUI, L10n.getL10nStr("MultipleDevices"), L10n.getL10nStr("ProductionName"));
            }

            // Runs on every path, including after a successful login that hid the form.
            loginBtn.Enabled = true;
        }
            
        //**************************************************************************************
        private void pictureBox1_Click(object sender, EventArgs e)
        {
            // Device search is stopped before the process is ended with exit code 0.
            DeviceController.getInstance().stopSearch();
            Environment.Exit(0); // 強制關閉程式
            this.Close();
            
        }

        //**************************************************************************************
        private void pictureBox2_MouseMove(object sender, MouseEventArgs e)
        {
            // Hovering over the account placeholder swaps it for the real text box.
            pictureBox2.Visible = false;
            accountTxt.Visible = true;
        }

        //**************************************************************************************
        private void pwdTxt_TextChanged(object sender, EventArgs e)
        {

        }

        //**************************************************************************************
        private void pictureBox3_MouseMove(object sender, MouseEventArgs e)
        {
            pictureBox3.Visible = false;
            pwdTxt.Visible = true;
        }


        //**************************************************************************************
        public void LoginForm_KeyPress(object sender, KeyPressEventArgs e)
        {
            // KeyPreview is enabled on the form, so Enter reaches this handler from any focused
            // control and submits the login.
            if (e.KeyChar == (char)Keys.Enter)
            {
                loginBtn.PerformClick();
            }
        }

        //**************************************************************************************
        private void accountTxt_MouseDown(object sender, MouseEventArgs e)
        {

        }

        //**************************************************************************************
        private void accountTxt_MouseEnter(object sender, EventArgs e)
        {
            // Entering the account box also reveals the password box, so tabbing forward does not
            // land on a hidden control.
            pwdTxt.Visible = true;
            pictureBox3.Visible = false;
        }


        //*************************************************************************************
        // 登入GOLIFE網站
        private void linkLabel3_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ServerController.servers.evravexServer.ToEvraVex("");
        }

        private void linkLabelSocial_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {

        }

        private void pictureBox4_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Clears the password login everywhere it is kept: both text boxes, the two ini keys and
        /// the registry password. The social handlers call it first so the saved password cannot
        /// trigger an auto-login.
        /// </summary>
        private void clear_evravex_account()
        {
            pwdTxt.Text = "";
            accountTxt.Text = "";
            ini.IniWriteValue("user", "468512", "");
            ini.IniWriteValue("user", "account", "");
            RegTable.SetRegistData("Application Code", "");
        }
        /// <summary>
        /// Same hand-off as a successful password login: save the position, hide this form, then
        /// show and activate the main form.
        /// </summary>
        private void showMainUIFromSocialNetworkLogin()
        {
            Application.DoEvents();

            UIController.getUIs().setFormLocation(Location);
            this.Hide();
            UIController.getUIs().mainFormUI.Show();
            UIController.getUIs().mainFormUI.Activate();
        }

        /// <summary>
        /// Persists the four social login globals to the registry. clearSocialNetworkInfo resets
        /// these same four names.
        /// </summary>
        private void saveSocialNetworkInfo()
        {
            //social network login data
            RegTable.SetRegistData("SocialNetwork gid", Globals.values._LoginGID);
            RegTable.SetRegistData("SocialNetwork service", Globals.values._LoginType);
            RegTable.SetRegistData("SocialNetwork uid", Globals.values._LoginUID);
            RegTable.SetRegistData("SocialNetwork token", Globals.values._LoginToken);
        }

        public void clearSocialNetworkInfo()
        {
            //social network login data
            Globals.values._LoginGID = null;
            // The service type goes back to "1" rather than null, so the type comparisons in the
            // social click handlers never see null.
            Globals.values._LoginType = "1";
            Globals.values._LoginUID = null;
            Globals.values._LoginToken = null;

            //clear saved
            RegTable.SetRegistData("SocialNetwork gid", "");
            RegTable.SetRegistData("SocialNetwork service", "");
            RegTable.SetRegistData("SocialNetwork uid", "");
            RegTable.SetRegistData("SocialNetwork token", "");

            //clear cookies
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_END_BROWSER_SESSION, IntPtr.Zero, 0);
        }


        /// <summary>
        /// Social counterpart of loginBtn_Click, with the same polling wait and port-count rules.
        /// It returns true only when the server accepts the stored type, UID and token. A rejection
        /// clears all social state.
        /// </summary>
        private bool autoSocialNetworkLogin()
        {
            Cursor.Current = Cursors.WaitCursor;
            int t = 0;
            while (DeviceController.getInstance().canLogin == false)
            {
                Thread.Sleep(Globals.values.sleepWhenProcess);
                t = t + Globals.values.sleepWhenProcess;
                if (t >= Globals.values.waitLoginThreshold)
                    break;
            }

            int legal_wid_port_num = DeviceController.getInstance().getWatchPortList().Count;
            int all_wid_port_num = DeviceController.getInstance().getAllWatchPortList().Count;

            /* 20190514 modify only one can login */
            if (all_wid_port_num == legal_wid_port_num)
            {
                if (Globals.values.loginCheck == false || legal_wid_port_num == 1)
                {
                    if (ServerController.servers.evravexServer.SocialNetworkLogin("-1", Globals.values._LoginType, Globals.values._LoginUID, Globals.values._LoginToken))
                    {
                        if (firstLogin)
                        {
                            firstLogin = false;
                        }
                        saveSocialNetworkInfo();
                        showMainUIFromSocialNetworkLogin();
                        return true;
                    }
                    else
                    {
                        clearSocialNetworkInfo();
                        return false;
                    }
                }
            }

            // Handles the remaining port outcomes exactly as loginBtn_Click does. This is also
            // reached when the counts match but loginCheck rejects the number of legal ports.
            if (all_wid_port_num == legal_wid_port_num && legal_wid_port_num == 0)
            {
                int result = UIController.getUIs().showCustomMessage(UIController.getUIs().loginFormUI, L10n.getL10nStr("LoginWithoutDevices"), L10n.getL10nStr("GoToDownload"), L10n.getL10nStr("ProductionName"));
                if (result == 1)
                {
                    EvraVexAPI.gotoUrl(Globals.values.downloadPage);
                }
            }
            else if (all_wid_port_num != legal_wid_port_num && all_wid_port_num == 1)
            {
                DeviceController.getInstance().getWatchDevice(DeviceController.getInstance().getAllWatchPortList()[0]).CheckUpgradeFirmware(true);
            }
            else if (all_wid_port_num > 1)
            {
                UIController.getUIs().showMessage(UIController.getUIs().loginFormUI, L10n.getL10nStr("MultipleDevices"), L10n.getL10nStr("ProductionName"));
            }
            loginBtn.Enabled = true;
            return false;
        }

        /// <summary>
        /// Reuses an existing token only when it belongs to service type "2". Otherwise it opens
        /// WebLoginForm modally to get a new UID and token. The UID and token are copied only when
        /// the dialog returned a non-null token, so a cancelled dialog keeps the previous values.
        /// </summary>
        private void pb_social_fb_Click(object sender, EventArgs e)
        {
            clear_evravex_account();
            if (String.IsNullOrEmpty(Globals.values._LoginToken) || Globals.values._LoginType != "2")
            {
                Globals.values._LoginType = "2";
                WebLoginForm loginForm = new WebLoginForm();
                loginForm.ShowDialog();
                if (loginForm.Token != null)
                {
                    Globals.values._LoginUID = loginForm.UID;
                    Globals.values._LoginToken = loginForm.Token;
                }
            }

            if (!String.IsNullOrEmpty(Globals.values._LoginToken))
            {
                autoSocialNetworkLogin();
            }
        }

        /// <summary>
        /// Same flow for service type "4". UID and token are copied from the dialog even when they
        /// are null, so cancelling clears the token and skips the login.
        /// </summary>
        private void pb_social_qq_Click(object sender, EventArgs e)
        {
            clear_evravex_account();
            if (String.IsNullOrEmpty(Globals.values._LoginToken) || Globals.values._LoginType != "4")
            {
                Globals.values._LoginType = "4";
                WebLoginForm loginForm = new WebLoginForm();
                loginForm.ShowDialog();
                Globals.values._LoginUID = loginForm.UID;
                Globals.values._LoginToken = loginForm.Token;
            }

            if (!String.IsNullOrEmpty(Globals.values._LoginToken))
            {
                autoSocialNetworkLogin();
            }
        }

        /// <summary>
        /// Same flow for service type "5", with the same unconditional copy of UID and token as the
        /// type "4" handler.
        /// </summary>
        private void pb_social_wb_Click(object sender, EventArgs e)
        {
            clear_evravex_account();
            if (String.IsNullOrEmpty(Globals.values._LoginToken) || Globals.values._LoginType != "5")
            {
                Globals.values._LoginType = "5";
                WebLoginForm loginForm = new WebLoginForm();
                loginForm.ShowDialog();
                Globals.values._LoginUID = loginForm.UID;
                Globals.values._LoginToken = loginForm.Token;

            }

            if (!String.IsNullOrEmpty(Globals.values._LoginToken))
            {
                autoSocialNetworkLogin();
            }
        }


        /// <summary>
        /// Toggles between China and international mode and saves the choice as "true" or "false"
        /// in the ini file. The next LoginForm_Load reads it back. SetImageButton then swaps the
        /// region icons and the visibility of the first social button.
        /// </summary>
        private void int_china_switchBtn_click(object sender, EventArgs e)
        {
            if (Globals.values.isChinaVersion == false)
            {
                Globals.values.isChinaVersion = true;
                ini.IniWriteValue("user", "china", "true");
            }
            else
            {
                Globals.values.isChinaVersion = false;
                ini.IniWriteValue("user", "china", "false");
            }
            SetImageButton();
        }


    }
}
