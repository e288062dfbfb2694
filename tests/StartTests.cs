/*
 * Walks the program's start-up through its real forms in three cases: a first start with no
 * settings file, a later start with saved settings, and choosing the watch, which leads to the
 * login form. Each test writes or deletes the settings file and shows the start form. Env.Run then
 * performs each action once its condition holds, in order. The tests assert on the settings
 * written or on the texts and layout shown.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RunWatch.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Replaces the whole settings file with the given ini text.
        /// </summary>
        private static void WriteSysinfo(string text)
        {
            File.WriteAllText(Env.Sysinfo, text);
        }

        [Fact]
        public void FirstStartAsksLanguageOnceRecordsTheDriverAnswerAndOpensTheChooser()
        {
            Env.Init();
            // With the settings file deleted, the start asks for the language through InitForm.
            File.Delete(Env.Sysinfo);
            SelectDeviceForm splash = new SelectDeviceForm();
            Env.Run(60,
                (() => true, () => splash.Show()),
                (() => Env.Open<InitForm>() != null, () =>
                {
                    InitForm init = Env.Open<InitForm>();
                    // The second entry of the language list is stored as en-us. The driver prompt
                    // answered No still stores the bundled driver version as UpdateDriver.
                    init.Controls.OfType<ComboBox>().First().SelectedIndex = 1;
                    init.Controls.OfType<Button>().First().PerformClick();
                }),
                (() => Env.MessageBox("driver") != null, () => Env.Click(Env.MessageBox("driver"), "No")),
                (() => Env.Open<ChoiceDeviceDialog>() != null, () => Env.Open<ChoiceDeviceDialog>().Hide()));
            splash.Hide();
            IniFile ini = new IniFile(Globals.values.SYSINFO, false);
            Assert.Equal("en-us", ini.IniReadValue("user", "language"));
            Assert.Equal(Globals.values.driverVersion, ini.IniReadValue("user", "UpdateDriver"));
        }

        [Fact]
        public void SecondStartSkipsTheLanguageDialogAndShowsTheChosenLanguage()
        {
            Env.Init();
            // A driver version recorded that is newer than the bundled one asks nothing either.
            WriteSysinfo("[user]\r\nlanguage=ja-jp\r\nUpdateDriver=10.0.0.0\r\n");
            SelectDeviceForm splash = new SelectDeviceForm();
            ChoiceDeviceDialog chooser = null;
            // The wait also ends on an InitForm. A language prompt shown here leaves chooser null
            // and fails the next assertion.
            Env.Run(60,
                (() => true, () => splash.Show()),
                (() => Env.Open<InitForm>() != null || Env.Open<ChoiceDeviceDialog>() != null, () => chooser = Env.Open<ChoiceDeviceDialog>()));
            Assert.NotNull(chooser);
            // The chooser's first button and the start form's first label show the ja-jp texts.
            Assert.Equal("時計", chooser.Controls.OfType<Button>().First().Text);
            Assert.Equal("起動しています...", splash.Controls[0].Text);
            chooser.Hide();
            splash.Hide();
        }

        [Fact]
        public void ChoosingTheWatchOpensTheLoginFormLaidOutInThatLanguage()
        {
            Env.Init();
            WriteSysinfo("[user]\r\nlanguage=zh-cn\r\nUpdateDriver=" + Globals.values.driverVersion + "\r\n");
            // A start of its own: the login form is made when the watch is chosen.
            typeof(UIController).GetField("_loginForm", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(UIController.getUIs(), null);
            UIController.getUIs()._selectDeviceForm.Show();
            Env.Run(60,
                (() => Env.Open<ChoiceDeviceDialog>() != null, () => Env.Open<ChoiceDeviceDialog>().Controls.OfType<Button>().First().PerformClick()),
                (() => Env.Open<LoginForm>() != null, () => { }));
            LoginForm login = UIController.getUIs().loginFormUI;
            Assert.False(UIController.getUIs()._selectDeviceForm.Visible);
            Assert.Equal("登录", login.loginBtn.Text);
            // The login button's bounds pin the zh-cn layout, and the password box masks input
            // with '*'.
            Assert.Equal(new System.Drawing.Rectangle(40, 296, 280, 40), login.loginBtn.Bounds);
            Assert.Equal('*', login.pwdTxt.PasswordChar);
            login.Hide();
        }
    }
}
