/*
 * Checks the update path at login and from the preferences. With the server at the running version
 * nothing is offered. With a local server announcing 16.12.001, the user is asked, the changelog
 * for that version is opened, and the update zip is fetched into the current directory. The server
 * address is changed by writing the private _runServer of Globals.values through reflection. The
 * zip to be fetched is placed under updates in the test directory.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using Xunit;

namespace RunWatch.Tests
{
    /// <summary>
    /// The version check at login ends the program when the update is taken, so test.sh runs it in a
    /// process of its own.
    /// </summary>
    public class UpdateTests
    {
        [Fact]
        public void ANewerVersionAtLoginAsksThenOpensTheChangeLogAndStartsTheUpdater()
        {
            Env.Init();
            L10n.CurrentLang = "en-us";
            LoginForm login = UIController.getUIs().loginFormUI;
            // The same version says nothing.
            DoWorkEventArgs same = new DoWorkEventArgs(null);
            // Running bw_DoWork directly at the current version leaves Cancel false.
            login.bw_DoWork(login.bw, same);
            Assert.False(same.Cancel);

            // StartServer returns the port of a server announcing 16.12.001.
            int newer = Env.StartServer("16.12.001");
            typeof(Globals.GlobalValue).GetField("_runServer", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Globals.values, "http://127.0.0.1:" + newer);
            Directory.CreateDirectory(Path.Combine(Env.Dir, "updates"));
            File.WriteAllText(Path.Combine(Env.Dir, "updates/RunWatch-16.12.001.zip"), "zip");
            // Env.Opened is deleted, so its content afterwards can come only from this check.
            File.Delete(Env.Opened);
            DoWorkEventArgs asked = new DoWorkEventArgs(null);
            // The check runs on a thread of its own, as the form's background worker runs it once
            // the form's window is made.
            login.Handle.ToString();
            System.Threading.Thread worker = new System.Threading.Thread(() => login.bw_DoWork(login.bw, asked)) { IsBackground = true };
            Env.Run(60,
                (() => true, () => worker.Start()),
                (() => Env.MessageBox("16.12.001") != null, () =>
                {
                    // The dialog the login form owns runs on the form's own thread.
                    Assert.False(Env.MessageBox("16.12.001").InvokeRequired);
                    Env.Click(Env.MessageBox("16.12.001"), "Yes");
                }),
                (() => !worker.IsAlive, () => { }));
            // Taking the update sets Cancel.
            Assert.True(asked.Cancel);
            Assert.Equal("http://127.0.0.1:" + newer + "/changelog/16.12.001", File.ReadAllText(Env.Opened).Trim());
            // This waits up to 10 seconds (100 × 100 ms) for a non-empty zip in the current
            // directory.
            for (int i = 0; i < 100 && !(File.Exists("RunWatch-16.12.001.zip") && new FileInfo("RunWatch-16.12.001.zip").Length > 0); i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            Assert.Equal("zip", File.ReadAllText("RunWatch-16.12.001.zip"));
        }

        [Fact]
        public void CheckVersionInThePreferencesSaysWhenItIsTheLatestAndOtherwiseStartsTheUpdater()
        {
            Env.Init();
            L10n.CurrentLang = "en-us";
            PreferenceForm preference = UIController.getUIs().preferenceFormUI;
            // At the running version 16.11.001, the preferences check reports that it is the
            // latest.
            Env.Run(60,
                (() => true, () => preference.Show()),
                (() => true, () => Env.Call(preference, "btnSync_Click", null, EventArgs.Empty)),
                (() => Env.MessageBox("You have the latest version (16.11.001).") != null, () => Env.Click(Env.MessageBox("You have the latest version"), "OK")));

            int newer = Env.StartServer("16.12.001");
            typeof(Globals.GlobalValue).GetField("_runServer", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Globals.values, "http://127.0.0.1:" + newer);
            Directory.CreateDirectory(Path.Combine(Env.Dir, "updates"));
            File.WriteAllText(Path.Combine(Env.Dir, "updates/RunWatch-16.12.001.zip"), "zip");
            Env.Run(60,
                (() => true, () => Env.Call(preference, "btnSync_Click", null, EventArgs.Empty)),
                (() => Env.MessageBox("16.12.001") != null, () =>
                {
                    Assert.False(Env.MessageBox("16.12.001").InvokeRequired);
                    Env.Click(Env.MessageBox("16.12.001"), "Yes");
                }));
            // Same wait for the fetched zip as at login.
            for (int i = 0; i < 100 && !(File.Exists("RunWatch-16.12.001.zip") && new FileInfo("RunWatch-16.12.001.zip").Length > 0); i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            Assert.Equal("http://127.0.0.1:" + newer + "/changelog/16.12.001", File.ReadAllText(Env.Opened).Trim());
            Assert.Equal("zip", File.ReadAllText("RunWatch-16.12.001.zip"));
        }
    }
}
