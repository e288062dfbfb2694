/*
 * Starts the application: it opens a named mutex for the length of the run and runs the message
 * loop on the device-selection form held by UIController.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace RunWatch
{
    static class Program
    {
        /// <summary>
        ///應用程式的主要進入點。
        /// </summary>
        private static string appGuid = "15588519d-9536-4131-adef-8a48817e9899";
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            using (Mutex mutex = new Mutex(false, "Global\\" + appGuid))
            {
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(UIController.getUIs()._selectDeviceForm);
            }
        }
    }
}
