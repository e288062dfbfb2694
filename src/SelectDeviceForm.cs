/*
 * Shows the program's first window and runs startup. It picks the interface language, stops when
 * more than one process with a fixed name is running, checks the serial driver and then opens
 * ChoiceDeviceDialog. The language comes from the ini file or, on first run, from InitForm, and
 * that choice is saved. The driver check reads the installed driver's version through WMI; when
 * the bundled one is newer, it offers an installer, and accepting ends the program. The ini key
 * UpdateDriver records a driver version so later starts can skip the scan.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RunWatch
{
    public partial class SelectDeviceForm : BaseForm
    {
        #region DLL
        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);
        #endregion

        /// <summary>
        /// Shared by the startup steps below for the language and UpdateDriver keys.
        /// </summary>
        public IniFile ini = new IniFile(Globals.values.SYSINFO, false);

        public SelectDeviceForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Places the window at a fixed screen position before it is first shown.
        /// </summary>
        private void SelectDeviceForm_Load(object sender, EventArgs e)
        {
            this.Location = new System.Drawing.Point(200, 200);
            this.Show();
            this.Activate();
        }

        private void SelectDeviceForm_Shown(object sender, EventArgs e)
        {
            // Checked twice below: if more than one running process has this name, a warning is
            // shown and the program exits.
            Process[] localByName = Process.GetProcessesByName("MelreZo");


            Globals.functions.setBaseTempFolder();
            string initLang = "zh-tw";
            string defaultLang = "";
            string currLang = ini.IniReadValue("user", "language");

            // Empty means no language is saved yet. Resources are loaded with an empty language so
            // the warning can be shown before InitForm asks the user, and the answer is saved for
            // the next start.
            if (currLang == "")
            {
                defaultLang = currLang;
                L10n.CurrentLang = defaultLang;
                L10n.SetResources();
                if (localByName.Length > 1)
                {
                    MessageBox.Show(L10n.getL10nStr("PreventReopenPorgram"), L10n.getL10nStr("ProductionName"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    Environment.Exit(0);
                    return;
                }
                RunWatch.InitForm initForm = new RunWatch.InitForm();
                initForm.ShowDialog();
                initLang = initForm.returnValue;
                ini.IniWriteValue("user", "language", initLang);

            }
            else
            {
                initLang = currLang;
            }

            L10n.CurrentLang = initLang;
            L10n.SetResources();

            L10n.SwitchLanguage(this, initLang);

            // Repeated here so the check also runs when a saved language skipped the first-run
            // branch.
            if (localByName.Length > 1)
            {
                MessageBox.Show(L10n.getL10nStr("PreventReopenPorgram"), L10n.getL10nStr("ProductionName"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                Environment.Exit(0);
                return;
            }


            try
            {
                // The driver scan runs only when the bundled driverVersion is newer than the version
                // last recorded in "UpdateDriver", or none is recorded; versions compare by number.
                string recorded = ini.IniReadValue("user", "UpdateDriver");
                // Version compares field by field as numbers, so 1.10 counts as newer than 1.9. A
                // recorded value that Version cannot parse throws and lands in the catch.
                if (recorded == "" || new Version(Globals.values.driverVersion) > new Version(recorded))
                {
                    ManagementObjectSearcher s = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPSignedDriver");
                    ManagementObjectCollection c = s.Get();
                    string OldDrvr = "";
                    foreach (ManagementBaseObject mbo in c)
                    {
                        // Only the first driver whose friendly name contains all three substrings
                        // is used; if none matches, OldDrvr stays empty and no question is asked.
                        if (mbo["FriendlyName"] != null && mbo["FriendlyName"].ToString().Length > 0 && mbo["FriendlyName"].ToString().Contains("Silicon Labs") && mbo["FriendlyName"].ToString().Contains("CP210x") && mbo["FriendlyName"].ToString().Contains("UART"))
                        {
                            OldDrvr = mbo["DriverVersion"].ToString();
                            break;
                        }
                    }
                    if (OldDrvr.Length > 0 && new Version(Globals.values.driverVersion) > new Version(OldDrvr))
                    {
                        AskUpdateDriverDialog(false);
                    }
                }
            }
            catch (Exception)
            {
                // Any failure of the query or of a version parse still offers the installer, and
                // passes true so that an accepted install records the bundled version.
                AskUpdateDriverDialog(true);
            }


            RunWatch.ChoiceDeviceDialog choiceDeviceDialog = new RunWatch.ChoiceDeviceDialog();
            choiceDeviceDialog.Show();
        }

        /// <summary>
        /// Yes starts the installer that matches the OS bitness from a folder beside the
        /// executable, then ends the program whether or not the installer was found. No records the
        /// bundled version, so the question is not repeated until driverVersion increases.
        /// </summary>
        private void AskUpdateDriverDialog(bool ForceRecVer)
        {
            DialogResult result = MessageBox.Show(L10n.getL10nStr("AskDriverUpdate"), @"EvraVex Connect", MessageBoxButtons.YesNo);

            if (result == DialogResult.Yes)
            {
                // CodeBase is a file URI; dropping the scheme prefix and taking the directory
                // gives the program folder.
                String pathVal = Assembly.GetExecutingAssembly().GetName().CodeBase;
                string replaceVal = pathVal.Replace("file:///", "");
                replaceVal = Path.GetDirectoryName(replaceVal);
                Process proc = new Process();
                if (Environment.Is64BitOperatingSystem)
                    proc.StartInfo.FileName = replaceVal + @"\CP210x_VCP_Windows\CP210xVCPInstaller_x64.exe";
                else proc.StartInfo.FileName = replaceVal + @"\CP210x_VCP_Windows\CP210xVCPInstaller_x86.exe";

                if (File.Exists(proc.StartInfo.FileName))
                {
                    proc.Start();
                    SetForegroundWindow(proc.MainWindowHandle);
                }
                else
                {
                    MessageBox.Show(proc.StartInfo.FileName + " not exist...");
                }

                if (ForceRecVer) ini.IniWriteValue("user", "UpdateDriver", Globals.values.driverVersion);

                Environment.Exit(0);
            }
            else
            {
                ini.IniWriteValue("user", "UpdateDriver", Globals.values.driverVersion);
            }
        }
    }
}
