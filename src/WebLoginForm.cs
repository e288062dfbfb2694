using System;
using System.Drawing;
using System.Windows.Forms;

namespace RunWatch
{
    /// <summary>
    /// The social sign-in window: a browser on the account server's sign-in page of the provider
    /// in Globals.values._LoginType. The provider sends the browser on to /social/done with uid
    /// and token in the query, which this window hands back in UID and Token; closed before
    /// that, both stay null.
    /// </summary>
    public class WebLoginForm : Form
    {
        public string UID;
        public string Token;
        private WebBrowser webBrowser1;

        public WebLoginForm()
        {
            webBrowser1 = new WebBrowser();
            webBrowser1.Dock = DockStyle.Fill;
            webBrowser1.Navigated += (sender, e) => signedIn(e.Url);
            ClientSize = new Size(480, 600);
            Controls.Add(webBrowser1);
            Text = L10n.getL10nStr("ProductionName");
            webBrowser1.Navigate(ServerController.servers.evravexServer.evraVexServer + "/social/signin?service=" + Globals.values._LoginType);
        }

        /// <summary>
        /// Takes uid and token from the page the browser arrived at, when it is the sign-in's end.
        /// </summary>
        public void signedIn(Uri url)
        {
            if (url == null || url.AbsolutePath != "/social/done")
            {
                return;
            }
            foreach (string pair in url.Query.TrimStart('?').Split('&'))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                if (parts.Length == 2 && parts[0] == "uid")
                {
                    UID = Uri.UnescapeDataString(parts[1]);
                }
                else if (parts.Length == 2 && parts[0] == "token")
                {
                    Token = Uri.UnescapeDataString(parts[1]);
                }
            }
            Close();
        }
    }
}
