using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace RunWatch.Tests
{
    /// <summary>
    /// The account jobs of the login and main forms against the server stand-in.
    /// </summary>
    public class AccountTests
    {
        public AccountTests()
        {
            Env.Init();
            L10n.CurrentLang = "en-us";
            new IniFile(Globals.values.SYSINFO, false).IniWriteValue("user", "language", "en-us");
            // A found watch lets the login go on at once; without one the form waits 30 s first.
            typeof(DeviceController).GetField("_canLogin", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(DeviceController.getInstance(), true);
        }

        [Fact]
        public void AccountLoginOpensTheMainFormAndKeepsTheAccountForTheNextStart()
        {
            Env.Login("Runner@Example.com ", "secret", (() => Env.Open<MainForm>() != null, () => { }));
            Assert.Equal(1001, Globals.values.profileData.gid);
            Assert.False(UIController.getUIs().loginFormUI.Visible);
            IniFile ini = new IniFile(Globals.values.SYSINFO, false);
            Assert.Equal("Runner@Example.com ", EncDec.Decrypt(ini.IniReadValue("user", "468512"), Globals.values.uniqueKey));
            Assert.Equal("secret", EncDec.Decrypt(RegTable.GetRegistData("Application Code"), Globals.values.uniqueKey));

            // The next start fills both fields and logs in by itself once the version check is done.
            LoginForm next = new LoginForm();
            Env.Run(60, (() => true, () => next.Show()), (() => !next.Visible, () => { }));
            Assert.Equal("secret", next.pwdTxt.Text);
            Assert.True(UIController.getUIs().mainFormUI.Visible);
            UIController.getUIs().mainFormUI.Hide();
        }

        [Fact]
        public void WrongPasswordUnknownAccountAndEmptyFieldEachGiveTheirMessage()
        {
            string[][] cases = { new[] { "runner@example.com", "wrong", "The password is wrong." },
                                 new[] { "nobody@example.com", "secret", "This account does not exist." },
                                 new[] { "runner@example.com", "", "Please enter your account and password." } };
            foreach (string[] c in cases)
            {
                Env.Login(c[0], c[1], (() => Env.MessageBox(c[2]) != null, () => Env.Click(Env.MessageBox(c[2]), "OK")));
                Assert.True(UIController.getUIs().loginFormUI.Visible);
                Assert.True(UIController.getUIs().loginFormUI.loginBtn.Enabled);
            }
            UIController.getUIs().loginFormUI.Hide();
        }

        [Fact]
        public void WithTheLoginCheckAndNoWatchTheCustomButtonOpensTheDownloadPage()
        {
            FieldInfo loginCheck = typeof(Globals.GlobalValue).GetField("_loginCheck", BindingFlags.NonPublic | BindingFlags.Instance);
            loginCheck.SetValue(Globals.values, true);
            File.Delete(Env.Opened);
            try
            {
                Env.Login("runner@example.com", "secret", (() => Env.Open<CustomInfoDialog>() != null, () =>
                {
                    CustomInfoDialog dialog = Env.Open<CustomInfoDialog>();
                    Assert.Contains("No watch is connected", Env.Text(dialog));
                    Env.Click(dialog, "Download page");
                }));
            }
            finally
            {
                loginCheck.SetValue(Globals.values, false);
            }
            Assert.Equal(Globals.values.downloadPage, File.ReadAllText(Env.Opened).Trim());
            UIController.getUIs().loginFormUI.Hide();
        }

        [Fact]
        public void TheChinaSwitchSavesTheChoiceAndPointsTheNextCallAtTheOtherServer()
        {
            LoginForm login = UIController.getUIs().loginFormUI;
            Assert.Equal(Env.Server, ServerController.servers.evravexServer.evraVexServer);
            Env.Call(login, "int_china_switchBtn_click", null, EventArgs.Empty);
            try
            {
                Assert.Equal("true", new IniFile(Globals.values.SYSINFO, false).IniReadValue("user", "china"));
                Assert.Equal("https://accounts.vendor-cn.example", ServerController.servers.evravexServer.evraVexServer);
                Assert.False(Env.Field<PictureBox>(login, "pb_social_fb").Visible);
            }
            finally
            {
                Env.Call(login, "int_china_switchBtn_click", null, EventArgs.Empty);
            }
            Assert.Equal("false", new IniFile(Globals.values.SYSINFO, false).IniReadValue("user", "china"));
            Assert.Equal(Env.Server, ServerController.servers.evravexServer.evraVexServer);
        }

        [Fact]
        public void RegisterForgotPasswordAndWebsiteLinksOpenTheServersPages()
        {
            File.Delete(Env.Opened);
            LoginForm login = UIController.getUIs().loginFormUI;
            Env.Call(login, "linkLabel2_LinkClicked", null, null);
            Env.Call(login, "linkLabel1_LinkClicked", null, null);
            Env.Call(login, "linkLabel3_LinkClicked", null, null);
            System.Threading.Thread.Sleep(1000);
            string[] opened = File.ReadAllLines(Env.Opened);
            Array.Sort(opened);
            Assert.Equal(new[] { Env.Server, Env.Server + "/forget", Env.Server + "/register" }, opened);
            Assert.Contains("register", new WebClient().DownloadString(opened[2]));
        }

        [Fact]
        public void SocialLoginKeepsTheTokenAndARefusedTokenIsCleared()
        {
            LoginForm login = UIController.getUIs().loginFormUI;
            Env.Run(60,
                (() => true, () => { login.Show(); Env.Call(login, "pb_social_qq_Click", null, EventArgs.Empty); }),
                (() => Env.Open<WebLoginForm>() != null, () =>
                {
                    // What the provider's page does in the browser: it signs in and sends it on.
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Env.Server + "/social/signin?service=" + Globals.values._LoginType);
                    request.Method = "POST";
                    request.AllowAutoRedirect = false;
                    byte[] form = System.Text.Encoding.UTF8.GetBytes("name=runner%40example.com&password=secret");
                    request.GetRequestStream().Write(form, 0, form.Length);
                    string location = ((HttpWebResponse)request.GetResponse()).Headers["Location"];
                    Env.Open<WebLoginForm>().signedIn(new Uri(Env.Server + location));
                }),
                (() => Env.Open<MainForm>() != null, () => UIController.getUIs().mainFormUI.Hide()));
            Assert.Equal("4", RegTable.GetRegistData("SocialNetwork service"));
            Assert.Equal("4-1001", RegTable.GetRegistData("SocialNetwork uid"));
            Assert.Equal("1001", RegTable.GetRegistData("SocialNetwork gid"));
            Assert.Equal(Globals.values._LoginToken, RegTable.GetRegistData("SocialNetwork token"));

            // At a start the kept token logs in by itself; the server refusing it clears it.
            Globals.values._LoginToken = "refused";
            Env.Run(60,
                (() => true, () => login.bw_RunWorkerCompleted(login.bw, new RunWorkerCompletedEventArgs(null, null, false))),
                (() => Env.MessageBox("password is wrong") != null, () => Env.Click(Env.MessageBox("password is wrong"), "OK")));
            Assert.Equal("", RegTable.GetRegistData("SocialNetwork token"));
            Assert.Null(Globals.values._LoginToken);
            login.Hide();
        }

        [Fact]
        public void LogoutGoesBackToTheLoginFormAndClearsTheProfile()
        {
            Env.Login("runner@example.com", "secret", (() => Env.Open<MainForm>() != null, () => { }));
            MainForm main = UIController.getUIs().mainFormUI;
            Env.Run(30, (() => true, () => Env.Call(main, "btnBack_Click", null, EventArgs.Empty)), (() => Env.Open<LoginForm>() != null, () => { }));
            Assert.False(main.Visible);
            Assert.Equal(0, Globals.values.profileData.gid);
            UIController.getUIs().loginFormUI.Hide();
        }
    }
}
