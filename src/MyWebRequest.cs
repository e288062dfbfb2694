/*
 * Sends HTTP requests to the server and turns the replies into strings, reporting failures with
 * message boxes and empty results. A request is built by three chained constructors: URL, then
 * method, then a form body, which is written during construction. GetResponse then reads the reply
 * and passes error replies to HandleResponse, which records httpStatusCode. Globals.values.cookie
 * is shared: GetResponse(true) stores the Set-Cookie value, and every later request sends it.
 * UploadFilesToRemoteUrl posts files as one multipart body, drives a progress bar on a MsgForm and
 * summarizes the JSON reply through getActivity.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace RunWatch
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Security;
    using System.Security;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Text.RegularExpressions;



    public class MyWebRequest
    {
        /// <summary>
        /// Created by the URL constructor and left null when WebRequest.Create fails; the chained
        /// constructors then end in their catch blocks.
        /// </summary>
        private HttpWebRequest request;
        private Stream dataStream;
        /// <summary>
        /// Written only on OK replies and on the five statuses HandleResponse checks; other
        /// outcomes leave the previous value in place.
        /// </summary>
        public HttpStatusCode httpStatusCode;
        private String status;
        public String Status
        {
            get
            {
                return status;
            }

            set
            {
                status = value;
            }
        }
        public MyWebRequest()
        {

        }

        /// <summary>
        /// Returns true only when SslPolicyErrors is None, so a server certificate with any
        /// validation error fails the HTTPS connection.
        /// </summary>
        public bool AcceptAllCertifications(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certification, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        public MyWebRequest(String url)
        {
            // ServicePointManager.ServerCertificateValidationCallback is static, so this replaces
            // the check for every later HTTPS request in the process, not just this one.
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(AcceptAllCertifications);

            try
            {
                // A malformed or unsupported URL throws here; the catch shows a message instead of
                // rethrowing, so construction still completes.
                this.request = (HttpWebRequest)WebRequest.Create(url);
                this.request.Proxy = null;
                this.request.UserAgent = string.Format("GoWatch Win Tools : {0} OS : {1}", Globals.values.APP_VERSION, Globals.values.OSVersion);
                // Sends the session cookie that GetResponse(true) stored, so requests after that
                // call carry it.
                if (Globals.values.cookie != "" && this.request != null)
                {
                    this.request.Headers.Set("Cookie", Globals.values.cookie);
                }
            }
            catch
            {
                MessageBox.Show(L10n.getL10nStr("ContFindAnyServer"));
            }
        }

        public MyWebRequest(String url, String method)
            : this(url)
        {
            try
            {
                this.request.Proxy = null;
                // Only the exact uppercase strings GET and POST are accepted; any other value,
                // such as "get", throws into the empty catch, and the request keeps its default
                // method.
                if (method.Equals("GET") || method.Equals("POST"))
                {
                    this.request.Method = method;
                }
                else
                {
                    throw new Exception("Invalid Method Type");
                }
            }
            catch (Exception e1)
            {

            }
        }

        /// <summary>
        /// Expects data already encoded as form fields, for example "a=1&amp;b=2", and sends it as
        /// the request body during construction, before GetResponse is called.
        /// </summary>
        public MyWebRequest(String url, String method, String data)
            : this(url, method)
        {
            try
            {
                this.request.Proxy = null;
                // ContentLength must count UTF-8 bytes, not characters: "é=1" is three characters
                // but four bytes.
                byte[] byteData = Encoding.UTF8.GetBytes(data);
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = byteData.Length;

                // Content-Type and Content-Length must be set before GetRequestStream opens the
                // body; a failure here is absorbed by the empty catch.
                dataStream = request.GetRequestStream();
                dataStream.Write(byteData, 0, byteData.Length);
                dataStream.Close();
            }
            catch (Exception e2)
            {

            }
        }
        /// <summary>
        /// Statuses 400, 401, 403, 404 and 500 are recorded in httpStatusCode and return an empty
        /// string; only 404 and 500 also show a message. Other statuses return the body. A null
        /// response, as with a failed connection, lands in the catch and shows the timeout message.
        /// </summary>
        public string HandleResponse(HttpWebResponse webResponse)
        {
            string responseFromServer = "";
            try
            {
                dataStream = webResponse.GetResponseStream();
                StreamReader reader = new StreamReader(dataStream);
                responseFromServer = reader.ReadToEnd();
                reader.Close();
                if (webResponse.ToString().Contains("400") || webResponse.StatusCode == HttpStatusCode.BadRequest)
                {
                    httpStatusCode = HttpStatusCode.BadRequest;
                    return "";
                }
                if (webResponse.ToString().Contains("403") || webResponse.StatusCode == HttpStatusCode.Forbidden)
                {
                    httpStatusCode = HttpStatusCode.Forbidden;
                    return "";
                }
                if (webResponse.ToString().Contains("401") || webResponse.StatusCode == HttpStatusCode.Unauthorized)
                {
                    httpStatusCode = HttpStatusCode.Unauthorized;
                    return "";
                }
                if (webResponse.ToString().Contains("404") || webResponse.StatusCode == HttpStatusCode.NotFound)
                {
                    httpStatusCode = HttpStatusCode.NotFound;
                    MessageBox.Show(webResponse.StatusCode.ToString());
                    return "";
                }
                if (webResponse.ToString().Contains("500") || webResponse.StatusCode == HttpStatusCode.InternalServerError)
                {
                    httpStatusCode = HttpStatusCode.InternalServerError;
                    MessageBox.Show(webResponse.StatusCode.ToString());
                    return "";
                }
                // Any status not listed above, such as 409, returns the body as though it were a
                // normal reply.
                return responseFromServer;

            }
            catch
            {
                Log.logger.error(responseFromServer);
                MessageBox.Show(L10n.getL10nStr("ServerTimeOut"));
                return "";
            }
        }

        /// <summary>
        /// Returns the body only for a 200 reply; another success status leaves the using block
        /// without a return and falls to the empty result at the end. Error statuses arrive as
        /// WebException and go through HandleResponse.
        /// </summary>
        public String GetResponse(bool flag = false)
        {
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)this.request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        // With flag true, the reply's cookie replaces the shared session cookie
                        // used by every later constructor and upload.
                        if (flag)
                        {
                            string cookie = response.Headers.Get("Set-Cookie");
                            // Set-Cookie may hold several cookies joined by commas, and only the
                            // last cookie is kept. Example: "a=1; path=/,b=2; path=/" stores "b=2;
                            // path=/". Only a comma followed by a name and "=" starts a cookie, so
                            // the comma in an Expires date stays. A missing header makes the split
                            // throw, and the general catch then shows the server failure message.
                            String[] ret = System.Text.RegularExpressions.Regex.Split(cookie, ",(?=[^;,]*=)");
                            if (ret.Length > 0)
                            {
                                Globals.values.cookie = ret[ret.Length - 1];
                            }
                        }

                        httpStatusCode = HttpStatusCode.OK;
                        dataStream = response.GetResponseStream();
                        StreamReader reader = new StreamReader(dataStream);
                        string responseFromServer = reader.ReadToEnd();
                        reader.Close();
                        dataStream.Close();
                        response.Close();
                        return responseFromServer;
                    }
                }
            }
            catch (System.TimeoutException)
            {
                Log.logger.error("Server Timeout Fail");
                MessageBox.Show(L10n.getL10nStr("ServerTimeOut"), L10n.getL10nStr("Warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (WebException we)
            {
                // A WebException carries the error reply when the server answered, and
                // HandleResponse's return value becomes this method's result.
                HttpWebResponse webResponse = (HttpWebResponse)we.Response;
                return HandleResponse(webResponse);
            }
            catch
            {

                MessageBox.Show(L10n.getL10nStr("ServerFail"), L10n.getL10nStr("Warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Reached after the timeout or general catch, or when the reply had a success status
            // other than OK.
            return "";
        }

        /// <summary>
        /// Holds the progress bar from the last upload; its containing form, found with FindForm,
        /// is cast to MsgForm, so the bar must sit on a MsgForm.
        /// </summary>
        public ProgressBar rPG;

        private static RemoteCertificateValidationCallback certificateValidationCallback;


        /// <summary>
        /// Sends all files in one multipart/form-data POST. The whole body is buffered in memory
        /// first so ContentLength is known, then the method waits for the JSON reply and shows its
        /// summary on the MsgForm. Success is reported through Globals.values.uploadSuccess, set to
        /// 1 or 0, since the method returns nothing.
        /// </summary>
        public void UploadFilesToRemoteUrl(string url, string[] files, NameValueCollection nvc, ref ProgressBar PG)
        {
            rPG = PG;

            // Like AcceptAllCertifications, this lambda accepts a certificate only when it has no
            // policy errors, and it also replaces the process-wide callback.
            ServicePointManager.ServerCertificateValidationCallback =
            (object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate,
            System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors) =>
            {
                return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
            };

            // The boundary is a run of dashes plus the current tick count in hex, so it changes
            // from call to call; each part separator is CRLF, "--", the boundary, CRLF.
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            byte[] trailerbytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");

            HttpWebRequest wr = (HttpWebRequest)WebRequest.Create(url);
            wr.Method = "POST";
            wr.Credentials = CredentialCache.DefaultCredentials;
            wr.UserAgent = string.Format("GoWatch Win Tools : {0} OS : {1}", Globals.values.APP_VERSION, Globals.values.OSVersion);
            // 300000 ms is five minutes, applied both to getting the response and to each read or
            // write on the streams.
            wr.Timeout = 300000;
            wr.ReadWriteTimeout = 300000;
            wr.KeepAlive = true;
            wr.Proxy = null;
            if (Globals.values.cookie != "" && wr != null)
            {
                wr.Headers.Set("Cookie", Globals.values.cookie);
            }
            Log.logger.trace("Upload File To Remote Url [cookie] " + (Globals.values.cookie != "" ? "present" : "none"));
            wr.ContentType = "multipart/form-data; boundary=" + boundary;
            wr.Method = "POST";
            wr.Credentials = CredentialCache.DefaultCredentials;

            // Memory use grows with the combined size of all files, because every byte is copied
            // here and again into tempBuffer before sending.
            Stream rs = new MemoryStream();

            rs.Write(boundarybytes, 0, boundarybytes.Length);

            rs.Write(boundarybytes, 0, boundarybytes.Length);

            foreach (var file in files) {

                // Each part is named files[] and carries the path, exactly as passed in, as its
                // filename.
                string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\";\r\nContent-Type: application/dl.bin.gz\r\n\r\n";
                int totalSize = 0;
                string header = string.Format(headerTemplate, "files[]", file);
                byte[] headerbytes = Encoding.UTF8.GetBytes(header);
                rs.Write(headerbytes, 0, headerbytes.Length);
                FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read);
                byte[] buffer = new byte[8192];
                // The bar restarts for every file, with Maximum set to that file's length in
                // bytes.
                PG.Value = 0;
                PG.Maximum = (int)fileStream.Length;
                PG.Step = buffer.Length;
                PG.Visible = true;
                int bytesRead = 0;
                while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    rs.Write(buffer, 0, bytesRead);
                    // The bar advances by the full 8192-byte buffer size and is clamped to
                    // Maximum: a 20000-byte file shows 8192, 16384, then 20000 instead of 24576.
                    // An empty file never enters the loop.
                    if (PG.Value < PG.Maximum)
                    {
                        totalSize = PG.Value + buffer.Length;
                        if (totalSize > PG.Maximum)
                        {
                            PG.Value = PG.Maximum;
                        }
                        else
                        {
                            PG.Value = totalSize;
                        }
                    }
                }

                // The boundary after the last file closes the body with "--".
                byte[] endbytes = file == files.Last() ? trailerbytes : boundarybytes;
                rs.Write(endbytes, 0, endbytes.Length);
                fileStream.Close();
            }
            string responseFromServer = "";
            MsgForm oMsgForm = (MsgForm)rPG.FindForm();
            HttpWebResponse WebResp = null;
            try
            {
                // ContentLength is set from the buffered length before GetRequestStream, and the
                // buffer is rewound and copied out so the whole body is written in one call.
                wr.ContentLength = rs.Length;
                rs.Position = 0;
                byte[] tempBuffer = new byte[rs.Length];
                rs.Read(tempBuffer, 0, tempBuffer.Length);
                rs.Close();
                using (Stream requestStream = wr.GetRequestStream())
                {
                    requestStream.Write(tempBuffer, 0, tempBuffer.Length);
                }
                oMsgForm.syncLab.Text = string.Format(L10n.getL10nStr("GetResponse"), Globals.values.WATCH_NAME);
                Log.logger.info(oMsgForm.syncLab.Text);
                WebResp = (HttpWebResponse)wr.GetResponse();
                Log.logger.info("Response [httpStatusCode] " + WebResp.StatusCode);
                if (WebResp.StatusCode == HttpStatusCode.OK)
                {
                    httpStatusCode = HttpStatusCode.OK;
                    Stream Answer = WebResp.GetResponseStream();
                    StreamReader _Answer = new StreamReader(Answer);
                    responseFromServer = _Answer.ReadToEnd();

                    MsgForm msgForm = (MsgForm)rPG.FindForm();
                    // A non-empty body counts as success: the bar is filled and the label shows
                    // getActivity's summary. An empty body counts as a failed upload.
                    if (responseFromServer != "")
                    {
                        msgForm.progressBar1.Value = msgForm.progressBar1.Maximum;
                        msgForm.syncLab.Text = getActivity(responseFromServer);
                        Globals.values.uploadSuccess = 1;
                    }
                    else
                    {
                        Globals.values.uploadSuccess = 0;
                        msgForm.syncLab.Text = L10n.getL10nStr("UploadFail");
                    }
                    _Answer.Close();
                    Answer.Close();
                    WebResp.Close();
                }
                else
                {
                    Globals.values.uploadSuccess = 0;
                }
            }
            catch (System.TimeoutException)
            {
                Globals.values.uploadSuccess = 0;
                MessageBox.Show(L10n.getL10nStr("ServerTimeOut"), L10n.getL10nStr("Warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (WebException ex)
            {
                // HandleResponse is called only to set httpStatusCode and show its dialogs; its
                // returned body is discarded.
                Globals.values.uploadSuccess = 0;
                Log.logger.error("Response Exception Handler");
                UIController.getUIs().showMessage(UIController.getUIs().msgFormUI, "Upload progress faces unexpected problems.", L10n.getL10nStr("ProductionName"));

                HttpWebResponse webResponse = (HttpWebResponse)ex.Response;
                HandleResponse(webResponse);
            }
            catch
            {
                Globals.values.uploadSuccess = 0;
                MessageBox.Show(L10n.getL10nStr("ServerFail"), L10n.getL10nStr("Warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                if (WebResp != null)
                {
                    WebResp.Close();
                }
            }
        }
        /// <summary>
        /// Expects JSON with "found" and "inserted" arrays and returns a localized summary. With 3
        /// found and 2 inserted, totalCnt is 5 and UploadDoneMsg2 is filled with 5 and 2; with none
        /// inserted, UploadDoneMsg1 gets the total alone. Text that is not JSON is shown in a
        /// message box and yields an empty string.
        /// </summary>
        public string getActivity(string jsonString)
        {
            if (jsonString != "")
            {
                var insertCnt = 0;
                var actionUrl = "";
                var cnt = 0;
                dynamic stuff;
                try
                {
                    stuff = JObject.Parse(jsonString);
                }
                catch
                {
                    MessageBox.Show(jsonString);
                    return "";
                }
                if (stuff != null)
                {
                    foreach (var act in stuff["found"])
                    {
                        JsonConvert.SerializeObject(act);
                        cnt++;
                    }

                    foreach (var act2 in stuff["inserted"])
                    {
                        JsonConvert.SerializeObject(act2["id"]);
                        insertCnt++;
                        // Each inserted item overwrites actionUrl, so only the last item's URL is
                        // kept.
                        actionUrl = act2["actionUrl"];
                    }
                }
                int totalCnt = cnt + insertCnt;
                Log.logger.info(string.Format("FoundCnt: {0}, InsertCnt : {1}", cnt, insertCnt));
                if (actionUrl != "")
                {
                    // The URL is opened on a separate thread, so getActivity returns its summary
                    // without waiting. The URL goes in a one-element object array because
                    // ParameterizedThreadStart takes a single object.
                    Thread t1 = new Thread(new ParameterizedThreadStart(ThreadProc));
                    object[] parameters = new object[1] { actionUrl };
                    t1.Start(parameters);
                }
                if (insertCnt > 0)
                {
                    return string.Format(L10n.getL10nStr("UploadDoneMsg2"), totalCnt, insertCnt);
                }
                else
                {
                    return string.Format(L10n.getL10nStr("UploadDoneMsg1"), totalCnt);
                }
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Expects the object array built in getActivity, with the URL string as its first element;
        /// any other argument fails the casts.
        /// </summary>
        public void ThreadProc(Object parameters)
        {
            object[] p = (Object[])parameters;
            String actionUrl = (String)p[0];
            EvraVexAPI.gotoUrl(actionUrl);
        }
        public static ManualResetEvent allDone = new ManualResetEvent(false);
    }
}
