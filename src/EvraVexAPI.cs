/*
 * Wraps the client's HTTP calls to two configured servers. Account validation and login post JSON
 * credentials and, on success, keep the returned profile in the shared Globals state. Upload
 * compresses the local output file and posts it from a worker thread that drives a progress bar.
 * Firmware and client-version checks fetch JSON and deserialize it. SetServer must run before any
 * other call, because every URL is built by prefixing the server fields it copies from
 * Globals.values. Most failures surface as localized message boxes and log entries rather than
 * exceptions.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.ComponentModel;
using Newtonsoft.Json;
using System.Runtime.InteropServices;

namespace RunWatch
{
    public class EvraVexAPI
    {
        /// <summary>
        /// Base address for the validate and login endpoints.
        /// </summary>
        public string evraVexServer;
        /// <summary>
        /// Base address for the upload, firmware and client-version endpoints, and the default page
        /// opened by ToEvraVex.
        /// </summary>
        public string runServer;
        public string wsfms;
        public string updateUrl;
        public string _cookie;
        [DllImport("User32", EntryPoint = "SetForegroundWindow")]
        private static extern int SetForegroundWindow(IntPtr hwnd);
        [DllImport("User32.DLL", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        /// <summary>
        /// Copies the values once, so later changes in Globals.values take effect here only after
        /// this runs again.
        /// </summary>
        public void SetServer()
        {
            this.wsfms = Globals.values.wsfmsServer;
            this.evraVexServer = Globals.values.evraVexServer;
            this.runServer = Globals.values.runServer;
            this.updateUrl = Globals.values.updateURL;
        }

        /// <summary>
        /// Returns true only for status 200 with a non-empty body. Any exception, and every other
        /// status, yields false with no message box, unlike the login methods.
        /// </summary>
        public bool Validate(string account, string pwd)
        {
            string url = this.evraVexServer + "/api/account/validate";

            var request = new
            {
                name = account,
                password = pwd
            };
            string jsonString = JsonConvert.SerializeObject(request);
            bool isSchema = true;
            // The shared cookie is cleared before each request, so a value from an earlier session
            // does not survive this call.
            Globals.values.cookie = null;
            MyWebRequest httpWebR = new MyWebRequest(url, "POST", jsonString);
            try
            {
                string result = httpWebR.GetResponse(isSchema);
                if (httpWebR.httpStatusCode == HttpStatusCode.OK && result != "") return true;
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Succeeds only on status 200 with a profile whose gid is above zero. It then also records
        /// that gid as text in _LoginGID, which Login does not do.
        /// </summary>
        public bool SocialNetworkLogin(string gid, string serviceProviderID, string serviceUid, string serviceToken)
        {
            string url = this.evraVexServer + "/v20141007/aaa/loginViaSocialNetwork";
            var request = new
            {
                gid = gid,
                serviceProviderID = serviceProviderID,
                serviceUid = serviceUid,
                serviceToken = serviceToken
            };
            string jsonString = JsonConvert.SerializeObject(request);
            bool isSchema = true;
            Globals.values.cookie = null;
            MyWebRequest httpWebR = new MyWebRequest(url, "POST", jsonString);
            try
            {
                string result = httpWebR.GetResponse(isSchema);
                if (httpWebR.httpStatusCode == HttpStatusCode.OK)
                {
                    if (result != "")
                    {
                        // The profile replaces Globals.values.profileData before the gid check, so
                        // a reply with gid 0 still overwrites the previous profile. A body of JSON
                        // null deserializes to null, so the gid check throws and the general catch
                        // below shows a message.
                        Globals.values.profileData = JsonConvert.DeserializeObject<ProfileSummaryData>(result);
                        if (Globals.values.profileData.gid > 0)
                        {
                            Globals.values._LoginGID = Globals.values.profileData.gid.ToString();
                            return true;
                        }
                    }
                    // A 200 reply that fails the checks reaches this info entry and then the error
                    // entry after the status branches, so it is logged twice.
                    Log.logger.info("HttpStaosCode 200 ,Get Resonse [Url] : " + url + " [Res] : " + result); 
                }
                else if (httpWebR.httpStatusCode == HttpStatusCode.Forbidden)
                {
                    MessageBox.Show(L10n.getL10nStr("Login403"));
                }
                else if (httpWebR.httpStatusCode == HttpStatusCode.Unauthorized)
                {
                    MessageBox.Show(L10n.getL10nStr("Login401"));
                }
                else if (httpWebR.httpStatusCode == HttpStatusCode.BadRequest)
                {
                    MessageBox.Show(L10n.getL10nStr("Login400"));
                }
                // Runs for every non-success path inside the try, including statuses with no
                // message box, such as 500.
                Log.logger.error("HttpInfo [Url] : " + url + " [StatusCode] : " + httpWebR.httpStatusCode);
            }
            catch (System.TimeoutException)
            {
                Log.logger.error("Connecting Timeout [Url] : " + url);
                // After the warning the method falls through to the final return false.
                MessageBox.Show(L10n.getL10nStr("ServerTimeOut"), L10n.getL10nStr("Warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                Log.logger.error("Server Exception Fail [Url] : " + url + " [Exception] : " + ex.Message);
                MessageBox.Show(L10n.getL10nStr("ServerTimeOut"));
                return false;
            }
            return false;
        }

        public bool Login(string account, string pwd)
        {
            string url = this.evraVexServer + "/ultima/aaa/login";
            var request = new
            {
                name = account.Trim().ToLower(),
                password = pwd
            };
            string jsonString = JsonConvert.SerializeObject(request);
            bool isSchema = true;
            Globals.values.cookie = null;
            MyWebRequest httpWebR = new MyWebRequest(url, "POST", jsonString);
            try
            {
                string result = httpWebR.GetResponse(isSchema);
                if (httpWebR.httpStatusCode == HttpStatusCode.OK)
                {
                    if (result != "")
                    {
                        Globals.values.profileData = JsonConvert.DeserializeObject<ProfileSummaryData>(result);
                        if (Globals.values.profileData.gid > 0)
                        {
                            return true;
                        }
                    }
                    Log.logger.info("HttpStaosCode 200 ,Get Resonse [Url] : " + url + " [Res] : " + result);
                }
                else if (httpWebR.httpStatusCode == HttpStatusCode.Forbidden)
                {
                    MessageBox.Show(L10n.getL10nStr("Login403"));
                }
                else if (httpWebR.httpStatusCode == HttpStatusCode.Unauthorized)
                {
                    MessageBox.Show(L10n.getL10nStr("Login401"));
                }
                else if (httpWebR.httpStatusCode == HttpStatusCode.BadRequest)
                {
                    MessageBox.Show(L10n.getL10nStr("Login400"));
                }
                Log.logger.error("HttpInfo [Url] : " + url + " [StatusCode] : " + httpWebR.httpStatusCode);
            }
            catch (System.TimeoutException)
            {
                Log.logger.error("Connecting Timeout [Url] : " + url);
                MessageBox.Show(L10n.getL10nStr("ServerTimeOut"), L10n.getL10nStr("Warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                Log.logger.error("Server Exception Fail [Url] : " + url + " [Exception] : " + ex.Message);
                MessageBox.Show(L10n.getL10nStr("ServerTimeOut"));
                return false;
            }
            return false;
        }

        /// <summary>
        /// Process.Start on a URL uses the shell's default handler. A Win32Exception, such as a
        /// missing association, falls back to launching iexplore.exe with the URL as its argument.
        /// A failure of that fallback is only logged.
        /// </summary>
        public static void gotoUrl(string url)
        {
            try
            {
                Process.Start(url);
            }
            catch (Win32Exception)
            {
                try
                {
                    Process iexplore = new Process
                    {
                        StartInfo = { Arguments = url, FileName = "iexplore.exe" }
                    };
                    iexplore.Start();
                }
                catch (Exception ex)
                {
                    Log.logger.error("[Exception] Can't open iexplore.exeUse : " + ex.Message);
                }
            }
        }
        
        /// <summary>
        /// Only an empty string selects runServer; a null argument is passed on to gotoUrl as is.
        /// </summary>
        public void ToEvraVex(string url = "")
        {
            if (url == "")
                url = this.runServer;
            gotoUrl(url);
        }

        /// <summary>
        /// Upload starts only when the output file exists and its length equals FLASH_MEMORY_SIZE
        /// exactly. The session must also authenticate again, either through the stored
        /// social-network token or by validating the login form's account and password.
        /// </summary>
        public void UploadInit()
        {
            string outputFile = Globals.values.OUPUT_FILE;
            if (System.IO.File.Exists(outputFile))
            {
                System.IO.FileInfo upFile = new System.IO.FileInfo(outputFile);
                // Any size mismatch, larger or smaller, stops here and offers the back button
                // instead of uploading.
                if (upFile.Length != Globals.values.FLASH_MEMORY_SIZE)
                {
                    UIController.getUIs().showMessage(UIController.getUIs().msgFormUI, L10n.getL10nStr("DownlogRetry"), L10n.getL10nStr("ProductionName"));
                    UIController.getUIs().msgFormUI.syncLab.Text = L10n.getL10nStr("dlFileSizeIncorrect");
                    UIController.getUIs().msgFormUI.showBackBtn();
                    return;
                }
                UIController.getUIs().msgFormUI.syncLab.Text = L10n.getL10nStr("Uploading");
                // The && short-circuits, so social login is attempted only when a token is stored.
                // If that login returns false, control falls to the else branch and Validate is
                // tried with the login form fields. This line reads profileData.gid, so
                // profileData must already be set.
                if (!string.IsNullOrEmpty(Globals.values._LoginToken) && ServerController.servers.evravexServer.SocialNetworkLogin(Globals.values.profileData.gid.ToString(), Globals.values._LoginType, Globals.values._LoginUID, Globals.values._LoginToken))
                {
                    UIController.getUIs().msgFormUI.btnBack.Visible = false;
                    // The progress bar is looked up inside the lambda, so the worker thread reads
                    // it when it starts. The thread is not marked as background, so it keeps the
                    // process alive until the upload returns.
                    var ThreadUploadFunction = new ThreadStart(() => { ThreadProc(UIController.getUIs().msgFormUI.progressBar1); });
                    var ThreadUpload = new Thread(ThreadUploadFunction);
                    ThreadUpload.Start();
                }
                else
                {
                    if (ServerController.servers.evravexServer.Validate(UIController.getUIs().loginFormUI.accountTxt.Text, UIController.getUIs().loginFormUI.pwdTxt.Text))
                    {
                        UIController.getUIs().msgFormUI.btnBack.Visible = false;
                        var ThreadUploadFunction = new ThreadStart(() => { ThreadProc(UIController.getUIs().msgFormUI.progressBar1); });
                        var ThreadUpload = new Thread(ThreadUploadFunction);
                        ThreadUpload.Start();
                    }
                    else
                    {
                        UIController.getUIs().msgFormUI.syncLab.Text = L10n.getL10nStr("UploadFail");
                        UIController.getUIs().msgFormUI.showBackBtn();
                        return;
                    }
                }
            }
            else
            {
                // A missing file only updates the label; unlike the other failures, it does not
                // show the back button.
                UIController.getUIs().msgFormUI.syncLab.Text = L10n.getL10nStr("dlBinNotExists");
            }
        }

        /// <summary>
        /// Entry point for the upload thread; it forwards the bar by reference to Upload.
        /// </summary>
        public void ThreadProc(ProgressBar PG)
        {
            Upload(ref PG);
        }

        /// <summary>
        /// Compresses the output file and then posts OUPUT_FILE plus ".gz", so Compress must leave
        /// the archive beside the original under that name. The bar is stored on the request object
        /// and also passed to the upload call.
        /// </summary>
        public void Upload(ref ProgressBar PG)
        {
            string outputFile = Globals.values.OUPUT_FILE;
            FileInfo upFile = new System.IO.FileInfo(outputFile);
            Globals.functions.Compress(upFile);

            MyWebRequest httpWebR = new MyWebRequest();
            httpWebR.rPG = PG;
            string[] fpath = { Globals.values.OUPUT_FILE + ".gz" };
            Log.logger.info("Upload File To Server");

            // The upload goes to runServer, not evraVexServer, with a fixed type in the query
            // string.
            string url = runServer + "/activity/uploadFile/?type=papagowatch";
            
            Log.logger.trace("Upload File To Remote Server [url] " + url);
            httpWebR.UploadFilesToRemoteUrl(url, fpath, null, ref PG);
        }

        /// <summary>
        /// Chooses the vendor endpoint when the device's watch type is exactly "R120", and the app
        /// endpoint otherwise. For gid 12 and timeZone 8 the query begins
        /// "?gid=12&amp;timeZone=8&amp;apVer=". An empty body returns null. There is no try block,
        /// so request and JSON errors reach the caller.
        /// </summary>
        public FwVersionData getServerFwVersion(string deviceName, int gid, int timeZone, string apVer, string fwVer, string bootVer)
        {
            string url = "";
            if (DeviceController.getInstance().getWatchDevice(deviceName).getWatchType() == "R120")
                url = runServer + "/vendor/CheckAlrezaFwVersion/?gid=" + gid + "&timeZone=" + timeZone + "&apVer=" + apVer + "&fwVer=" + fwVer + "&bootVer=" + bootVer + "&lang=" + Globals.values.languagesForServer;
            else
                url = runServer + "/app/CheckFwVersion/?gid=" + gid + "&timeZone=" + timeZone + "&apVer=" + apVer + "&fwVer=" + fwVer + "&bootVer=" + bootVer + "&lang=" + Globals.values.languagesForServer;
            Log.logger.info("Check Firmware Version [TimeZone] :" + timeZone + "[FwVer] : " + fwVer + "[bootVer] : " + bootVer);
            MyWebRequest httpWebR = new MyWebRequest(url, "GET");
            string result = httpWebR.GetResponse(false);
            if (result != "")
            {
                FwVersionData fwData = JsonConvert.DeserializeObject<FwVersionData>(result);
                return fwData;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes any existing file first, so a failed download leaves no file rather than an old
        /// one. Errors are only logged, so callers must check that the file exists afterwards.
        /// </summary>
        public void DownloadFile(string url, string storedFile)
        {
            try
            {
                if (System.IO.File.Exists(storedFile))
                    System.IO.File.Delete(storedFile);
                using (System.Net.WebClient Client = new WebClient())
                    Client.DownloadFile(url, storedFile);
            }
            catch (Exception ex)
            {
                Log.logger.error("Error occured when downloading firmware. " + ex.Message);
            }
        }
       
        /// <summary>
        /// Starts AutoUpdate.exe with the HTML-encoded URL, so "&amp;" arrives as "&amp;amp;", and
        /// then exits this application. The updater must decode the argument.
        /// </summary>
        public void DownloadURL(string url)
        {
            Process autoUpdate = new Process
            {
                StartInfo = {
                    FileName = "AutoUpdate.exe",
                    Arguments = System.Net.WebUtility.HtmlEncode(url)
                }
            };
            autoUpdate.Start();
            Application.Exit();
        }

        /// <summary>
        /// Returns the server's data only when its version number differs from APP_VERSION and its
        /// url is not empty. This holds for any difference, so "1.1.9" against a local "1.2.0" also
        /// counts. In every other case a new VersionData is returned. Passing model 1 suppresses
        /// the message boxes.
        /// </summary>
        public VersionData CheckVersion(int model=0)
        {
            VersionData version = new VersionData();
            string url = runServer + "/app/CheckPcClientVersion/?version=" + Globals.values.APP_VERSION + "&lang=" + Globals.values.languagesForServer;
            MyWebRequest httpWebR = new MyWebRequest(url, "GET");
            Log.logger.trace("Check PC Client Version");
            string result = httpWebR.GetResponse(false);
            // Lets the UI thread handle pending window messages after the blocking request.
            Application.DoEvents();
            if (result != "")
            {
                try
                {
                    version = JsonConvert.DeserializeObject<VersionData>(result);
                    if (version.number != Globals.values.APP_VERSION && version.url != "")
                    {
                        return version;
                    }
                    else {
                        if(model != 1){
                            MessageBox.Show(String.Format(L10n.getL10nStr("LastVersion"), version.number));
                        }
                         
                    }
                }
                catch
                {
                    if(model != 1){
                        MessageBox.Show(L10n.getL10nStr("ServerFail"));
                    }
                }
            }
            return new VersionData();
        }


    }

}
