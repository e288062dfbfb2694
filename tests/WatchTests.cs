/*
 * Exercises the main form's watch jobs through DeviceController and Watch against watch processes
 * started on a named port, and the answer handling of a single Watch. Found starts a watch and
 * waits until the search has taken it. Gone stops it and waits until the controller drops it.
 * Present counts the records in the watch's memory file, so a test can check what a job did to the
 * watch. Each instance runs Env.Init and sets en-us in memory and in the settings file before
 * touching forms.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace RunWatch.Tests
{
    /// <summary>
    /// The watch jobs of the main form through DeviceController and Watch on the watch stand-in.
    /// </summary>
    public class WatchTests
    {
        /// <summary>
        /// The port of the watch Found starts. Its memory file is ttyUSB3.bin in the test
        /// directory.
        /// </summary>
        private const string PORT = "/dev/ttyUSB3";
        private readonly MainForm main;

        public WatchTests()
        {
            Env.Init();
            L10n.CurrentLang = "en-us";
            new IniFile(Globals.values.SYSINFO, false).IniWriteValue("user", "language", "en-us");
            // The login form starts the device search.
            UIController.getUIs().loginFormUI.ToString();
            main = UIController.getUIs().mainFormUI;
        }

        /// <summary>
        /// The records present in a watch memory file, as its current record table says.
        /// </summary>
        public static int Present(string link)
        {
            // Reads the two table headers, as 32-bit values at 32768 and 36864; 0xFFFFFFFF means
            // erased. The first table is used when the second is erased or the first holds the
            // larger value, otherwise the second. For example, a first header of 1 with the second
            // erased picks 32768.
            byte[] memory = File.ReadAllBytes(Path.Combine(Env.Dir, Path.GetFileName(link) + ".bin"));
            uint first = BitConverter.ToUInt32(memory, 32768), second = BitConverter.ToUInt32(memory, 36864);
            int table = first == uint.MaxValue ? 36864 : second == uint.MaxValue || first > second ? 32768 : 36864;
            if (first == uint.MaxValue && second == uint.MaxValue)
            {
                return 0;
            }
            int count = 0;
            // A table has 85 slots of 48 bytes, and a slot holds a record when its byte at offset
            // 16 is 0x55.
            for (int i = 0; i < 85; i++)
            {
                count += memory[table + 16 + i * 48] == 0x55 ? 1 : 0;
            }
            return count;
        }

        public static Process Found(MainForm main, string args)
        {
            Process watch = Env.StartWatch(PORT, args);
            // Waits until the combo box lists the port and the form has taken it as _deviceName,
            // so jobs started next act on this watch.
            Env.Run(90, (() => main.comboBox1.Items.Contains(PORT) && Env.Field<string>(main, "_deviceName") == PORT, () => { }));
            return watch;
        }

        public static void Gone(MainForm main, Process watch)
        {
            // A watch already gone is not stopped again. Either way, the wait lasts until the
            // controller's port list no longer holds the port.
            if (!watch.HasExited)
            {
                Env.Stop(watch);
            }
            Env.Run(90, (() => !DeviceController.getInstance().getAllWatchPortList().Contains(PORT), () => { }));
        }

        [Fact]
        public void TheSearchFindsTheWatchWithItsTypeAndUsageAndDropsItWhenItGoes()
        {
            Process watch = Found(main, "--series R120 --records 17");
            try
            {
                Assert.Equal("R120", Env.Field<string>(main, "_deviceType"));
                // 17 records of 85 slots gives 20 %, shown with a trailing space.
                Assert.Equal("20 % ", Env.Field<Label>(main, "labMemory").Text);
            }
            finally
            {
                Gone(main, watch);
            }
            // After the watch goes, the port leaves the combo box and the memory label is cleared.
            Env.Run(30, (() => !main.comboBox1.Items.Contains(PORT), () => { }));
            Assert.Equal("", Env.Field<Label>(main, "labMemory").Text);
            // The close buttons stop the running search.
            DeviceController.getInstance().stopSearch();
            // Stopping is checked by waiting until the private bwFindDevices worker is no longer
            // busy.
            Env.Run(30, (() => !Env.Field<System.ComponentModel.BackgroundWorker>(DeviceController.getInstance(), "bwFindDevices").IsBusy, () => { }));
        }

        [Fact]
        public void DeleteAllErasesTheRecordsOnYesAndKeepsThemOnNo()
        {
            Process watch = Found(main, "--records 10");
            try
            {
                // Answering No leaves all 10 records. Yes erases them, the confirmation is
                // answered, and memory use reads 0 %.
                Env.Run(60,
                    (() => true, () => Env.Call(main, "btnDeleteAll_Click", null, EventArgs.Empty)),
                    (() => Env.MessageBox("Delete all records") != null, () => Env.Click(Env.MessageBox("Delete all records"), "No")));
                Assert.Equal(10, Present(PORT));
                Env.Run(90,
                    (() => true, () => Env.Call(main, "btnDeleteAll_Click", null, EventArgs.Empty)),
                    (() => Env.MessageBox("Delete all records") != null, () => Env.Click(Env.MessageBox("Delete all records"), "Yes")),
                    (() => Env.MessageBox("were deleted") != null, () => Env.Click(Env.MessageBox("were deleted"), "OK")));
                Assert.Equal(0, Present(PORT));
                Assert.Equal("0 % ", Env.Field<Label>(main, "labMemory").Text);
            }
            finally
            {
                Gone(main, watch);
            }
        }

        [Fact]
        public void DeleteAllOnAWatchThatStopsAnsweringSaysItCannotBeFound()
        {
            Process watch = Found(main, "--records 10");
            try
            {
                // SIGSTOP before the job makes the watch silent. After Yes, the job reports it
                // cannot find the watch and no record is erased.
                Process.Start("kill", "-STOP " + watch.Id).WaitForExit();
                Env.Run(120,
                    (() => true, () => Env.Call(main, "btnDeleteAll_Click", null, EventArgs.Empty)),
                    (() => Env.MessageBox("Delete all records") != null, () => Env.Click(Env.MessageBox("Delete all records"), "Yes")),
                    (() => Env.MessageBox("Cannot find") != null, () => Env.Click(Env.MessageBox("Cannot find"), "OK")));
                Assert.Equal(10, Present(PORT));
            }
            finally
            {
                // The process is resumed before Gone.
                Process.Start("kill", "-CONT " + watch.Id).WaitForExit();
                Gone(main, watch);
            }
        }

        [Fact]
        public void TwoWatchesMakeTheLoginSayThereIsMoreThanOne()
        {
            // Sets the private _loginCheck of Globals.values to true. With it, the login with two
            // watches found stops with a message and the main form stays hidden.
            Globals.values.GetType().GetField("_loginCheck", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(Globals.values, true);
            Process first = Found(main, "");
            // The second watch is started without Found, since Found waits for PORT alone.
            Process second = Env.StartWatch("/dev/ttyUSB4", "");
            try
            {
                Env.Run(90, (() => main.comboBox1.Items.Contains("/dev/ttyUSB4"), () => { }));
                Env.Login("runner@example.com", "secret",
                    (() => Env.MessageBox("More than one watch") != null, () => Env.Click(Env.MessageBox("More than one watch"), "OK")));
                Assert.False(main.Visible);
            }
            finally
            {
                Env.Stop(second);
                Gone(main, first);
            }
        }

        [Fact]
        public void JumpBackSendsAWatchInItsBootLoaderBackToApplicationMode()
        {
            // The test requires Globals.values.DEV to be true.
            Assert.True(Globals.values.DEV);
            Process watch = Found(main, "--boot --version 1.00.19");
            try
            {
                Watch device = DeviceController.getInstance().getWatchDevice(PORT);
                // A watch started with --boot reports reUpgrade as its version. After
                // btnJump_Click, a new queryDevInfo reads the version given by --version.
                Assert.Equal("reUpgrade", device.getWatchVersion());
                Env.Call(main, "btnJump_Click", null, EventArgs.Empty);
                device.queryDevInfo();
                Assert.Equal("1.00.19", device.getWatchVersion());
            }
            finally
            {
                Gone(main, watch);
            }
        }

        [Fact]
        public void AfterLoginTheFoundWatchIsOfferedOnlyANewerFirmware()
        {
            // The login comes first and the watch is started after it. A watch at 1.00.18 is
            // offered 1.00.20, and the prompt is answered No.
            Env.Login("runner@example.com", "secret", (() => Env.Open<MainForm>() != null, () => { }));
            Process watch = Env.StartWatch(PORT, "--version 1.00.18");
            try
            {
                Env.Run(90, (() => Env.MessageBox("Firmware 1.00.20 is available") != null, () => Env.Click(Env.MessageBox("Firmware 1.00.20 is available"), "No")));
            }
            finally
            {
                Gone(main, watch);
                main.Hide();
            }
        }
    }

    /// <summary>
    /// The receivers the watch jobs rest on, on a Watch of its own with no device search running.
    /// </summary>
    public class WatchReceiverTests
    {
        [Fact]
        public void AnAnswerIsJoinedFromPiecesAWrongLineIsPassedOverAndSilenceTimesOut()
        {
            Env.Init();
            Watch watch = new Watch(new List<string>());
            // The first piece holds a complete line of another sentence, which sets nothing, and
            // the start of the $PTSI510 line, which is held until its end arrives. The joined line
            // gives version 1.00.17 from its fourth field and type R120 from its last field before
            // the checksum.
            watch.VersionState(Encoding.ASCII.GetBytes("$PTSI998,1*00\r\n$PTSI510,1,+8,1.00.17"), false);
            Assert.Equal("", watch.getWatchType());
            watch.VersionState(Encoding.ASCII.GetBytes(",0,0,R120*00\r\n"), false);
            Assert.Equal("R120", watch.getWatchType());
            Assert.Equal("1.00.17", watch.getWatchVersion());

            Watch silent = new Watch(new List<string>());
            Process device = Env.StartWatch("/dev/ttyUSB5", "--version 1.00.16");
            try
            {
                // The device is frozen before connect, so queryDevInfo gets no answer, times out
                // and leaves the type empty. Once resumed, the same connection answers with
                // 1.00.16.
                Process.Start("kill", "-STOP " + device.Id).WaitForExit();
                Assert.True(Env.Field<SerialPortHandler>(silent, "connection").connect("/dev/ttyUSB5"));
                silent.queryDevInfo();
                Assert.Equal("", silent.getWatchType());
                Process.Start("kill", "-CONT " + device.Id).WaitForExit();
                silent.queryDevInfo();
                Assert.Equal("1.00.16", silent.getWatchVersion());
            }
            finally
            {
                Env.Stop(device);
            }
        }
    }
}
