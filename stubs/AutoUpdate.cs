// Stand-in for the outside updater that EvraVexAPI.DownloadURL starts as "AutoUpdate.exe <url>"
// with the new version's zip url (HTML-encoded): it downloads that zip into the working folder
// under the url's file name, and writes the url it was given to AutoUpdate.log there.
using System;
using System.IO;
using System.Net;

class AutoUpdate
{
    static int Main(string[] args)
    {
        string url = WebUtility.HtmlDecode(args[0]);
        File.AppendAllText("AutoUpdate.log", url + "\n");
        new WebClient().DownloadFile(url, Path.GetFileName(new Uri(url).AbsolutePath));
        return 0;
    }
}
