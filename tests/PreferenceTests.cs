using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RunWatch.Tests
{
    /// <summary>
    /// The preference jobs through PreferenceForm, Watch and EvraVexAPI on the stand-ins.
    /// </summary>
    public class PreferenceTests
    {
        /// <summary>
        /// The same device name as the memory file that Memory reads and the checks on /dev/ttyUSB3
        /// use.
        /// </summary>
        private const string PORT = "/dev/ttyUSB3";
        private readonly MainForm main;
        private readonly PreferenceForm preference;
        private readonly MsgForm msg;

        public PreferenceTests()
        {
            Env.Init();
            L10n.CurrentLang = "en-us";
            // The language is set both in memory and in the sysinfo file, because every text the
            // steps wait for is English.
            new IniFile(Globals.values.SYSINFO, false).IniWriteValue("user", "language", "en-us");
            // The login form starts the device search.
            UIController.getUIs().loginFormUI.ToString();
            main = UIController.getUIs().mainFormUI;
            preference = UIController.getUIs().preferenceFormUI;
            msg = UIController.getUIs().msgFormUI;
        }

        /// <summary>
        /// A firmware file in the layout upgradeProcess reads: the block count at 0, the lengths
        /// at 4 + i * 4, the offsets at 44 + i * 4, the blocks from 84. Block 0 loads at
        /// 0x08000000 behind a 16-byte head; block 1 loads at 0x08020000 from its first byte.
        /// </summary>
        public static byte[] Firmware(out byte[] first, out byte[] second)
        {
            // A fixed seed gives the same firmware bytes on every run.
            Random random = new Random(7);
            first = new byte[20001];
            second = new byte[204];
            random.NextBytes(first);
            random.NextBytes(second);
            // Block 1 carries its load address in its own first four bytes, and these stay part of
            // the data written, so second is compared whole.
            BitConverter.GetBytes(0x08020000).CopyTo(second, 0);
            // 84 + 16 + 20001 + 204 = 20305 bytes.
            byte[] file = new byte[84 + 16 + first.Length + second.Length];
            // Only two of the ten length slots (4..43) and ten offset slots (44..83) are used; the
            // rest stay zero.
            BitConverter.GetBytes(2).CopyTo(file, 0);
            // Block 0's length counts its 16-byte head: 16 + 20001 = 20017.
            BitConverter.GetBytes(16 + first.Length).CopyTo(file, 4);
            BitConverter.GetBytes(second.Length).CopyTo(file, 8);
            BitConverter.GetBytes(84).CopyTo(file, 44);
            // Block 1 starts right after block 0, at 84 + 16 + 20001 = 20101.
            BitConverter.GetBytes(84 + 16 + first.Length).CopyTo(file, 48);
            BitConverter.GetBytes(0x08000000).CopyTo(file, 84);
            first.CopyTo(file, 100);
            second.CopyTo(file, 100 + first.Length);
            return file;
        }

        /// <summary>
        /// The image file is addressed by absolute flash address, so 0x08000000 is used as a file
        /// offset.
        /// </summary>
        public static byte[] Memory(long address, int length)
        {
            using (FileStream memory = File.OpenRead(Path.Combine(Env.Dir, "ttyUSB3.bin")))
            {
                byte[] data = new byte[length];
                memory.Seek(address, SeekOrigin.Begin);
                memory.Read(data, 0, length);
                return data;
            }
        }

        private void StartUpgrade()
        {
            // An offer shown after login is declined first, so the offer answered Yes is the one
            // the upgrade button raises.
            Env.Run(60,
                (() => Env.MessageBox("Firmware 1.00.20 is available") != null, () => Env.Click(Env.MessageBox("Firmware 1.00.20 is available"), "No")),
                (() => true, () => Env.Call(main, "btnSetting_Click", null, EventArgs.Empty)),
                (() => preference.Visible, () => preference.btnUpgrade_Click(null, EventArgs.Empty)),
                (() => Env.MessageBox("Firmware 1.00.20 is available") != null, () => Env.Click(Env.MessageBox("Firmware 1.00.20 is available"), "Yes")));
        }

        /// <summary>
        /// The given steps run before the final wait for the done text with Back visible, all
        /// within 300 seconds.
        /// </summary>
        private void Upgrade(params (Func<bool> ready, Action act)[] then)
        {
            StartUpgrade();
            Env.Run(300, then.Concat(new (Func<bool> ready, Action act)[] {
                (() => msg.syncLab.Text == "The firmware upgrade is done." && msg.btnBack.Visible, () => { }) }).ToArray());
        }

        [Fact]
        public void PreferencesOpenFromTheMainFormAPickedLanguageRetextsAndIsSavedAndBackReturns()
        {
            Env.Login("runner@example.com", "secret", (() => Env.Open<MainForm>() != null, () => { }));
            ComboBox languages = Env.Field<ComboBox>(preference, "comboxLang");
            // Index 3 is 日本語. Picking it retexts the form and saves ja-jp at once, before Back is
            // pressed.
            Env.Run(30,
                (() => true, () => Env.Call(main, "btnSetting_Click", null, EventArgs.Empty)),
                (() => preference.Visible && !main.Visible, () => languages.SelectedIndex = 3));
            Assert.Equal("日本語", languages.Text);
            Assert.Equal("戻る", Env.Field<Button>(preference, "btnBack").Text);
            Assert.Equal("ja-jp", new IniFile(Globals.values.SYSINFO, false).IniReadValue("user", "language"));
            Env.Run(30,
                (() => true, () => Env.Field<Button>(preference, "btnBack").PerformClick()),
                (() => main.Visible && !preference.Visible, () => { }));
            // The main form was hidden when the language changed and still shows the new texts.
            Assert.Equal("ログアウト", Env.Field<Button>(main, "btnBack").Text);
        }

        /// <summary>
        /// Upgrades a watch of 1.00.18 to the server's 1.00.20 from the preferences, the steps
        /// given running while it upgrades, and checks its memory then holds both blocks.
        /// </summary>
        private void Upgraded(Func<Process, (Func<bool> ready, Action act)[]> during)
        {
            byte[] first, second;
            Directory.CreateDirectory(Path.Combine(Env.Dir, "firmware"));
            // The server offers 1.00.20, which is newer than the watch's 1.00.18, so the upgrade
            // is offered.
            File.WriteAllBytes(Path.Combine(Env.Dir, "firmware/GW770-1.00.20.bin"), Firmware(out first, out second));
            Process watch = WatchTests.Found(main, "--version 1.00.18");
            try
            {
                Env.Login("runner@example.com", "secret", (() => Env.Open<MainForm>() != null, () => { }));
                Upgrade(during(watch));
                Assert.Equal(first, Memory(0x08000000, first.Length));
                Assert.Equal(second, Memory(0x08020000, second.Length));
            }
            finally
            {
                // A step may have left the watch process stopped. SIGCONT has no effect on a
                // running process, so this can always be sent.
                Process.Start("kill", "-CONT " + watch.Id).WaitForExit();
                WatchTests.Gone(main, watch);
                msg.Hide();
            }
        }

        [Fact]
        public void TheUpgradeWritesEveryBlockOfTheFirmwareAtItsLoadAddress()
        {
            Upgraded(watch => new (Func<bool> ready, Action act)[0]);
        }

        [Fact]
        public void AWatchThatStopsAnsweringDuringTheUpgradeIsUpgradedAgain()
        {
            // The watch is frozen mid-upgrade and resumed only once the retry box shows. The
            // memory checks in Upgraded pass only if the upgrade then runs through again.
            Upgraded(watch => new (Func<bool> ready, Action act)[] {
                (() => msg.syncLab.Text.StartsWith("Upgrading the firmware: "), () => Process.Start("kill", "-STOP " + watch.Id).WaitForExit()),
                (() => Env.MessageBox("will be tried again") != null, () => Process.Start("kill", "-CONT " + watch.Id).WaitForExit()),
                (() => true, () => System.Threading.Thread.Sleep(2000)),
                (() => true, () => Env.Click(Env.MessageBox("will be tried again"), "OK")) });
        }

        [Fact]
        public void AFirmwareFileShorterThanItsHeaderSaysFailsTheUpgrade()
        {
            byte[] first, second;
            byte[] file = Firmware(out first, out second);
            Directory.CreateDirectory(Path.Combine(Env.Dir, "firmware"));
            // Cutting 100 bytes leaves 20205, while the header places block 1's end at 20305.
            File.WriteAllBytes(Path.Combine(Env.Dir, "firmware/GW770-1.00.20.bin"), file.Take(file.Length - 100).ToArray());
            Process watch = WatchTests.Found(main, "--version 1.00.18");
            try
            {
                Env.Login("runner@example.com", "secret", (() => Env.Open<MainForm>() != null, () => { }));
                StartUpgrade();
                // Waiting for either outcome lets a wrong success end the wait early instead of
                // running out the 300 seconds.
                Env.Run(300, (() => Env.MessageBox("will be tried again") != null || msg.syncLab.Text == "The firmware upgrade is done.", () => { }));
                Assert.NotNull(Env.MessageBox("will be tried again"));
            }
            finally
            {
                // The search stays paused while the upgrade waits for its tries to be answered.
                Env.Stop(watch);
            }
        }

        [Fact]
        public void TheUpgradeButtonSaysWhenThereIsNoWatchOrNoNewerFirmware()
        {
            Env.Login("runner@example.com", "secret", (() => Env.Open<MainForm>() != null, () => { }));
            // No watch has been found yet.
            Env.Run(30,
                (() => true, () => preference.btnUpgrade_Click(null, EventArgs.Empty)),
                (() => Env.MessageBox("Cannot find the watch") != null, () => Env.Click(Env.MessageBox("Cannot find the watch"), "OK")));
            // The watch already has the server's version, so no upgrade is offered.
            Process watch = WatchTests.Found(main, "--version 1.00.20");
            try
            {
                Env.Run(30,
                    (() => true, () => preference.btnUpgrade_Click(null, EventArgs.Empty)),
                    (() => Env.MessageBox("latest firmware") != null, () => Env.Click(Env.MessageBox("latest firmware"), "OK")));
            }
            finally
            {
                WatchTests.Gone(main, watch);
            }
        }

        [Fact]
        public void AWatchLeftInItsBootLoaderByAFailedUpgradeIsOfferedItAgainAtLogin()
        {
            // A watch type from an earlier session, stored encrypted under uniqueKey.
            RegTable.SetRegistData("LatestType", EncDec.Encrypt("W7701234", Globals.values.uniqueKey));
            Process watch = WatchTests.Found(main, "--boot");
            try
            {
                // A watch in its boot loader reports this word instead of a version number.
                Assert.Equal("reUpgrade", DeviceController.getInstance().getWatchDevice(PORT).getWatchVersion());
                Env.Login("runner@example.com", "secret",
                    (() => Env.MessageBox("upgrade of your W770 did not finish") != null, () => Env.Click(Env.MessageBox("upgrade of your W770 did not finish"), "No")));
            }
            finally
            {
                WatchTests.Gone(main, watch);
            }
        }
    }
}
