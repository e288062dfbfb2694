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
        [Fact]
        public void ImportUploadsTheWholeMemoryErasesTheUploadedRecordsAndASecondFindsNoneNew()
        {
            Env.Init();
            L10n.CurrentLang = "en-us";
            new IniFile(Globals.values.SYSINFO, false).IniWriteValue("user", "language", "en-us");
            MainForm main = UIController.getUIs().mainFormUI;
            Env.Login("runner@example.com", "secret", (() => Env.Open<MainForm>() != null, () => { }));
            Process watch = WatchTests.Found(main, "--records 5");
            MsgForm msg = UIController.getUIs().msgFormUI;
            try
            {
                byte[] memory = File.ReadAllBytes(Path.Combine(Env.Dir, "ttyUSB3.bin")).Take(Globals.values.FLASH_MEMORY_SIZE).ToArray();
                Env.Run(120,
                    (() => true, () => Env.Call(main, "btnSync_Click", null, EventArgs.Empty)),
                    (() => msg.syncLab.Text.StartsWith("Upload done") && msg.btnBack.Visible, () => { }));
                Assert.Equal("Upload done: 5 activities, 5 new.", msg.syncLab.Text);
                Assert.Equal(memory, File.ReadAllBytes(Globals.values.OUPUT_FILE));
                Assert.EndsWith("found 0 inserted 5", File.ReadAllLines(Path.Combine(Env.Dir, "uploads.log")).Last());
                Assert.Equal(0, WatchTests.Present("/dev/ttyUSB3"));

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
    }
}
