using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RunWatch.Tests
{
    /// <summary>
    /// Every test runs in one fresh working folder, where the program's c:\Temp\MelreZo\ files
    /// land, and drives the program's own forms the way a user would: it waits for a window to
    /// open and answers it.
    /// </summary>
    public static class Env
    {
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "runwatch-tests-" + Guid.NewGuid().ToString("N"));
        public static string Sysinfo { get { return Path.Combine(Dir, @"c:\Temp\MelreZo\system.ini"); } }
        public static string Stubs = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Env).Assembly.Location), "../../../../stubs"));
        public static int Port;
        public static string Server { get { return "http://127.0.0.1:" + Port; } }
        /// <summary>
        /// The urls the program opened: under Mono gotoUrl's Process.Start(url) fails and
        /// it runs iexplore.exe, which test.sh makes a script that writes them to this file.
        /// </summary>
        public static string Opened = Environment.GetEnvironmentVariable("RUNWATCH_OPENED");

        static Env()
        {
            Directory.CreateDirectory(Dir);
            Environment.CurrentDirectory = Dir;
            File.Copy(Path.Combine(Path.GetDirectoryName(typeof(Env).Assembly.Location), "AutoUpdate.exe"), Path.Combine(Dir, "AutoUpdate.exe"));
            File.WriteAllText(Path.Combine(Dir, "accounts.txt"), "runner@example.com secret 1001 Example Runner\n");
            Port = StartServer("16.11.001");
            // The engineer settings are read from the user's own folder (a home of its own per run).
            string engineer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelreZo");
            Directory.CreateDirectory(engineer);
            File.WriteAllText(Path.Combine(engineer, "engineer.ini"), "[server]\r\nevraVexServer=" + Server + "\r\nrunServer=" + Server + "\r\n[setting]\r\nloginCheck=false\r\n");
        }

        /// <summary>
        /// Starts the server stand-in holding the given latest program version; gives its port.
        /// </summary>
        public static int StartServer(string appVersion)
        {
            System.Net.Sockets.TcpListener free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            System.Diagnostics.Process server = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3",
                Stubs + "/server.py " + port + " --accounts accounts.txt --fwdir firmware --updates updates --app " + appVersion) { UseShellExecute = false });
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => server.Kill();
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new System.Net.WebClient().DownloadString("http://127.0.0.1:" + port + "/");
                    break;
                }
                catch (System.Net.WebException)
                {
                    Thread.Sleep(100);
                }
            }
            return port;
        }

        public static void Init()
        {
        }

        /// <summary>
        /// Runs the steps in order from a UI timer, so that they also run inside the modal
        /// dialogs the program opens: each step acts once its condition holds.
        /// </summary>
        public static void Run(int seconds, params (Func<bool> ready, Action act)[] steps)
        {
            int next = 0;
            int done = 0;
            Exception failure = null;
            DateTime end = DateTime.Now.AddSeconds(seconds);
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 50;
            timer.Tick += (sender, e) =>
            {
                if (DateTime.Now > end && failure == null)
                {
                    // A step that never comes leaves the program in its modal dialogs: closing
                    // them lets this test end.
                    failure = new TimeoutException("timed out before step " + next + ", open: " + string.Join(", ", Application.OpenForms.Cast<Form>().Where(f => f.Visible).Select(f => f.GetType().Name + " [" + Text(f) + "]")));
                    foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                    {
                        form.Close();
                    }
                }
                if (next < steps.Length && failure == null && steps[next].ready())
                {
                    // The act runs from a timer of its own: an act that opens a modal dialog
                    // must leave this timer free to answer it.
                    Action act = steps[next++].act;
                    System.Windows.Forms.Timer once = new System.Windows.Forms.Timer();
                    once.Interval = 1;
                    once.Tick += (s, a) =>
                    {
                        once.Stop();
                        try
                        {
                            act();
                        }
                        catch (Exception ex)
                        {
                            failure = ex;
                        }
                        done++;
                    };
                    once.Start();
                }
            };
            timer.Start();
            while (done < steps.Length && failure == null && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            timer.Stop();
            if (failure != null)
            {
                throw failure;
            }
            Assert.True(done == steps.Length, "timed out before step " + next);
        }

        public static void Login(string account, string password, params (Func<bool> ready, Action act)[] then)
        {
            LoginForm login = UIController.getUIs().loginFormUI;
            var steps = new (Func<bool> ready, Action act)[then.Length + 2];
            steps[0] = (() => true, () => login.Show());
            // The form's first showing checks the version in the background and, once that ends,
            // logs in by itself when a password is filled in: the fields wait for it.
            steps[1] = (() => !login.bw.IsBusy, () =>
            {
                login.accountTxt.Text = account;
                login.pwdTxt.Text = password;
                Call(login, "loginBtn_Click", null, EventArgs.Empty);
            });
            Array.Copy(then, 0, steps, 2, then.Length);
            Run(60, steps);
        }

        /// <summary>
        /// Starts the watch stand-in on link (such as /dev/ttyUSB3), its memory in a file of that
        /// name here; gives it once the link is there.
        /// </summary>
        public static System.Diagnostics.Process StartWatch(string link, string args)
        {
            string memory = Path.Combine(Dir, Path.GetFileName(link) + ".bin");
            System.Diagnostics.Process watch = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3",
                Stubs + "/watch.py " + link + " --memory " + memory + " " + args) { UseShellExecute = false });
            for (int i = 0; i < 100 && !File.Exists(link); i++)
            {
                Thread.Sleep(50);
            }
            return watch;
        }

        /// <summary>
        /// Ends a stand-in as a pulled cable would: its port goes away.
        /// </summary>
        public static void Stop(System.Diagnostics.Process process)
        {
            System.Diagnostics.Process.Start("kill", process.Id.ToString()).WaitForExit();
            process.WaitForExit();
        }

        public static T Open<T>(Func<T, bool> where = null) where T : Form
        {
            return Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (where == null || where(f)));
        }

        /// <summary>
        /// The open message box whose text holds part, or null.
        /// </summary>
        public static Form MessageBox(string part = "")
        {
            return Open<Form>(f => f.GetType().Name.Contains("MessageBox") && Text(f).Contains(part));
        }

        public static string Text(Form form)
        {
            FieldInfo message = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            return string.Join("\n", form.Controls.Cast<Control>().Select(c => c.Text).Concat(new[] { form.Text, message == null ? "" : (string)message.GetValue(form) }));
        }

        /// <summary>
        /// Raises a control's private event handler, as a click on it would.
        /// </summary>
        public static void Call(object target, string handler, params object[] args)
        {
            target.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(target, args);
        }

        public static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(target);
        }

        public static void Click(Form form, string buttonText)
        {
            Button button = form.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == buttonText);
            button.PerformClick();
        }
    }
}
