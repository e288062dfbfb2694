using System.IO;
using System.Windows.Forms;
using Xunit;

namespace RunWatch.Tests
{
    public class RulesTests
    {
        [Fact]
        public void L10nLooksUpTheCurrentLanguageAndFallsBackToZhTwThenToTheKey()
        {
            Env.Init();
            L10n.CurrentLang = "en-us";
            L10n.SetResources();
            Assert.Equal("Cannot find the watch.", L10n.getL10nStr("CantFindDevice"));
            L10n.CurrentLang = "xx-yy";
            Assert.Equal("找不到手錶。", L10n.getL10nStr("CantFindDevice"));
            L10n.CurrentLang = "";
            Assert.Equal("找不到手錶。", L10n.getL10nStr("CantFindDevice"));
            Assert.Equal("NoSuchKey", L10n.getL10nStr("NoSuchKey"));

            Form form = new Form { Name = "PreferenceForm" };
            Panel panel = new Panel();
            Button back = new Button { Name = "btnBack", Text = "x" };
            Label other = new Label { Name = "other", Text = "kept" };
            panel.Controls.Add(back);
            form.Controls.Add(panel);
            form.Controls.Add(other);
            L10n.SwitchLanguage(form, "zh-cn");
            Assert.Equal("返回", back.Text);
            Assert.Equal("kept", other.Text);
        }

        [Fact]
        public void EncDecRoundTripsAndGivesEmptyForMissingOrUnreadableValues()
        {
            string cipher = EncDec.Encrypt("runner@example.com", Globals.values.uniqueKey);
            Assert.NotEqual("runner@example.com", cipher);
            Assert.Equal("runner@example.com", EncDec.Decrypt(cipher, Globals.values.uniqueKey));
            Assert.Equal("", EncDec.Decrypt(null, Globals.values.uniqueKey));
            Assert.Equal("", EncDec.Decrypt("not base64!", Globals.values.uniqueKey));
            Assert.Equal("", EncDec.Decrypt(System.Convert.ToBase64String(new byte[40]), Globals.values.uniqueKey));
        }

        [Fact]
        public void IniFileWritesReadsAndRemovesThroughTheProfileStandIn()
        {
            Env.Init();
            string path = Path.Combine(Env.Dir, "rules.ini");
            IniFile ini = new IniFile(path, true);
            Assert.Equal("", ini.IniReadValue("user", "language"));
            ini.IniWriteValue("user", "language", "ja-jp");
            ini.IniWriteValue("server", "runServer", "http://127.0.0.1:1");
            ini.IniWriteValue("USER", "china", "true");
            ini.IniWriteValue("user", "Language", "zh-cn");
            Assert.Equal("zh-cn", ini.IniReadValue("User", "LANGUAGE"));
            Assert.Equal("http://127.0.0.1:1", ini.IniReadValue("server", "runServer"));
            ini.IniWriteValue("user", "china", null);
            Assert.Equal("", ini.IniReadValue("user", "china"));
            ini.IniWriteValue("user", "long", new string('x', 300));
            Assert.Equal(254, ini.IniReadValue("user", "long").Length);
            Assert.Equal("", new IniFile(path, true).IniReadValue("user", "language"));
        }
    }
}
