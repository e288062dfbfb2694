/*
 * Drives the main form's sync and upload buttons against a watch process and a local server. It
 * checks what the message form reports, what is written to the output file, what the server
 * logged, and how many records stay in the watch's memory file. xUnit builds a new instance for
 * each test, so every test starts with a fresh Env.Init and en-us set in memory and in the
 * settings file. It also starts with a login that waits for the main form.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace RunWatch.Tests
{
    /// <summary>
    /// The import from the watch stand-in to the server stand-in, through Watch.syncData and
    /// EvraVexAPI.
    /// </summary>
    public class SyncTests
    {
        private readonly MainForm main;
        private readonly MsgForm msg;

        public SyncTests()
        {
            Env.Init();
            L10n.CurrentLang = "en-us";
            new IniFile(Globals.values.SYSINFO, false).IniWriteValue("user", "language", "en-us");
            main = UIController.getUIs().mainFormUI;
            Env.Login("runner@example.com", "secret", (() => Env.Open<MainForm>() != null, () => { }));
            msg = UIController.getUIs().msgFormUI;
        }

        [Fact]
        public void ImportUploadsTheWholeMemoryErasesTheUploadedRecordsAndASecondFindsNoneNew()
        {
            Process watch = WatchTests.Found(main, "--records 5");
            try
            {
                // The memory is captured before the sync because the import erases the uploaded
                // records. Only the first FLASH_MEMORY_SIZE bytes are compared with the output
                // file.
                byte[] memory = File.ReadAllBytes(Path.Combine(Env.Dir, "ttyUSB3.bin")).Take(Globals.values.FLASH_MEMORY_SIZE).ToArray();
                Env.Run(120,
                    (() => true, () => Env.Call(main, "btnSync_Click", null, EventArgs.Empty)),
                    (() => msg.syncLab.Text.StartsWith("Upload done") && msg.btnBack.Visible, () => { }));
                Assert.Equal("Upload done: 5 activities, 5 new.", msg.syncLab.Text);
                Assert.Equal(memory, File.ReadAllBytes(Globals.values.OUPUT_FILE));
                // The last line of the server's upload log shows none of the five found already
                // and all five inserted.
                Assert.EndsWith("found 0 inserted 5", File.ReadAllLines(Path.Combine(Env.Dir, "uploads.log")).Last());
                Assert.Equal(0, WatchTests.Present("/dev/ttyUSB3"));

                // Back returns to the main form. The second import then reads a memory with no
                // records and reports none new.
                Env.Run(60, (() => true, () => msg.btnBack.PerformClick()), (() => main.Visible, () => { }));
                Env.Run(120,
                    (() => true, () => Env.Call(main, "btnSync_Click", null, EventArgs.Empty)),
                    (() => msg.syncLab.Text.StartsWith("Upload done") && msg.btnBack.Visible, () => { }));
                Assert.Equal("Upload done: 0 activities, none new.", msg.syncLab.Text);
            }
            finally
            {
                WatchTests.Gone(main, watch);
                msg.Hide();
                main.Hide();
            }
        }

        [Fact]
        public void AWatchThatStopsAnsweringDuringTheReadEndsTheImportAndKeepsItsRecords()
        {
            Process watch = WatchTests.Found(main, "--records 5");
            try
            {
                Env.Run(180,
                    (() => true, () => Env.Call(main, "btnSync_Click", null, EventArgs.Empty)),
                    (() => msg.syncLab.Text.StartsWith("Reading the watch's memory: "), () => Process.Start("kill", "-STOP " + watch.Id).WaitForExit()),
                    (() => msg.syncLab.Text == "The watch stopped answering. Please reconnect it and try again." && msg.btnBack.Visible, () => { }));
                // The broken read erases nothing.
                Assert.Equal(5, WatchTests.Present("/dev/ttyUSB3"));
            }
            finally
            {
                // SIGCONT comes before Gone, so the process can be stopped and dropped from the
                // port list.
                Process.Start("kill", "-CONT " + watch.Id).WaitForExit();
                WatchTests.Gone(main, watch);
                msg.Hide();
                main.Hide();
            }
        }

        [Fact]
        public void AFailedUploadLeavesTheRecordsOnTheWatch()
        {
            Process watch = WatchTests.Found(main, "--records 5");
            string accounts = Path.Combine(Env.Dir, "accounts.txt");
            try
            {
                // The account's password changes on the server after the login.
                File.WriteAllText(accounts, "runner@example.com changed 1001 Example Runner\n");
                // The last step waits for the Watch's _watchBackground thread to end, so the
                // record count is read only after the job is over.
                Env.Run(400,
                    (() => true, () => Env.Call(main, "btnSync_Click", null, EventArgs.Empty)),
                    (() => msg.syncLab.Text == "The upload failed. Your records stay on the watch.", () => { }),
                    (() => !Env.Field<System.Threading.Thread>(DeviceController.getInstance().getWatchDevice("/dev/ttyUSB3"), "_watchBackground").IsAlive, () => { }));
                Assert.Equal(5, WatchTests.Present("/dev/ttyUSB3"));
                Assert.True(msg.btnBack.Visible);
            }
            finally
            {
                // Restores the password the constructor logs in with, for the tests that follow.
                File.WriteAllText(accounts, "runner@example.com secret 1001 Example Runner\n");
                WatchTests.Gone(main, watch);
                msg.Hide();
                main.Hide();
            }
        }

        [Fact]
        public void TheUploadButtonUploadsTheLastReadAloneAndRefusesAReadOfTheWrongSize()
        {
            Assert.True(Globals.values.DEV);
            // A file one byte short of FLASH_MEMORY_SIZE is refused. A message box is answered OK,
            // and the message form reports incomplete data.
            File.WriteAllBytes(Globals.values.OUPUT_FILE, new byte[Globals.values.FLASH_MEMORY_SIZE - 1]);
            Env.Run(60,
                (() => true, () => Env.Call(main, "btnUpload_Click", null, EventArgs.Empty)),
                (() => Env.MessageBox("stopped answering") != null, () => Env.Click(Env.MessageBox("stopped answering"), "OK")),
                (() => msg.syncLab.Text == "The data read from the watch is incomplete." && msg.btnBack.Visible, () => msg.btnBack.PerformClick()));

            // This builds a full-size memory, all 0xFF, with 1 as the header of the table at
            // 32768. A 0x55 marker and an index byte are placed at offsets 16 and 17 of three
            // 48-byte slots. WatchTests.Present would count 3 here, and the upload reports 3
            // activities, 3 new.
            byte[] memory = new byte[Globals.values.FLASH_MEMORY_SIZE];
            for (int i = 0; i < memory.Length; i++)
            {
                memory[i] = 0xFF;
            }
            BitConverter.GetBytes(1).CopyTo(memory, 32768);
            for (int i = 0; i < 3; i++)
            {
                memory[32768 + 16 + i * 48] = 0x55;
                memory[32768 + 17 + i * 48] = (byte)i;
            }
            File.WriteAllBytes(Globals.values.OUPUT_FILE, memory);
            Env.Run(60,
                (() => main.Visible, () => Env.Call(main, "btnUpload_Click", null, EventArgs.Empty)),
                (() => msg.syncLab.Text.StartsWith("Upload done"), () => { }));
            Assert.Equal("Upload done: 3 activities, 3 new.", msg.syncLab.Text);
            msg.Hide();
        }
    }
}
