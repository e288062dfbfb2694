/*
 * Keeps one process-wide registry of detected watch and care devices, keyed by port name, and runs
 * the watch search on a BackgroundWorker. Each pass of searchDevices probes for new watches while
 * gid is 0, or while gid is positive and no watch is known. It also drops watches that report not
 * alive and asks for firmware checks. Results reach the UI thread through ReportProgress codes,
 * which setDeviceNameList turns into UI calls. startSearch, stopSearch, pauseSearch and
 * resumeSearch steer the loop, and other classes remove a watch by port name when its port can't
 * be written.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using RunWatch.Properties;
using Newtonsoft.Json;
using System.Windows;
using System.Timers;

namespace RunWatch
{
    public class DeviceController
    {
        /* Public fields, properties and their accessors */
        public bool canLogin
        {
            // Becomes true once the search holds at least one watch; nothing here sets it back to
            // false.
            get { return _canLogin; }
        }

        /* Private fields and properties and their accessors */
        private static DeviceController devices = null;

        private volatile Dictionary<String, Watch> _watchDevices = new Dictionary<String, Watch>();
        private volatile Dictionary<String, Care> _careDevices = new Dictionary<String, Care>();
        private Object _watchDevicesLock = new Object();
        private Object _careDevicesLock = new Object();

        /// <summary>
        /// Runs searchDevices; its ProgressChanged handler, setDeviceNameList, receives the codes
        /// that the loop reports.
        /// </summary>
        private BackgroundWorker bwFindDevices;

        /* if true, the polling thread stops polling but the watch thread continues:
           Repeat: Polling <-> Watch;
           Not OK: Polling -> Watch */
        private bool _pause;
        private bool _canLogin;

        /* Public methods */
        private DeviceController()
        {
            _pause = false;
            bwFindDevices = new BackgroundWorker();
            // Both flags are required, because ReportProgress and CancelAsync throw
            // InvalidOperationException on a worker that lacks them.
            bwFindDevices.WorkerReportsProgress = true;
            bwFindDevices.WorkerSupportsCancellation = true;
            bwFindDevices.DoWork += new DoWorkEventHandler(searchDevices);
            bwFindDevices.ProgressChanged += new ProgressChangedEventHandler(setDeviceNameList);
        }

        /// <summary>
        /// Creates the controller on the first call and returns that same object on later calls.
        /// </summary>
        public static DeviceController getInstance()
        {
            if (devices == null)
            {
                devices = new DeviceController();
            }
            return devices;
        }

        public void startSearch()
        {
            // RunWorkerAsync throws on a busy worker, so a second start only logs.
            if (!bwFindDevices.IsBusy)
            {
                bwFindDevices.RunWorkerAsync();
            }
            else
            {
                Log.logger.trace("Devices have already been searched.");
            }
        }

        public void stopSearch()
        {
            // Cancels a running search; searchDevices ends after the pass it is in.
            if (bwFindDevices.IsBusy)
            {
                bwFindDevices.CancelAsync();
            }
            else
            {
                Log.logger.trace("Devices have already been stopped searching.");
            }
        }

        /// <summary>
        /// Takes effect when a pass checks the flag; a pass already running still completes, but it
        /// stops asking for firmware checks.
        /// </summary>
        public void pauseSearch()
        {
            _pause = true;
        }

        public void resumeSearch()
        {
            _pause = false;
        }

        /* Private methods */
        private void searchDevices(Object sender, DoWorkEventArgs e)
        {
            // Runs until stopSearch cancels it; while paused it spins without sleeping, because the
            // sleep sits inside the not-paused branch.
            while (!bwFindDevices.CancellationPending)
            {
                if (!_pause)
                {
                    // Find the ports.
                    if ((Globals.values.profileData.gid == 0) ||  // No token but care
                        ((Globals.values.profileData.gid > 0) && (_watchDevices.Count < 1)))
                    {
                        // Each Watch is given the ports already known, so repeated probing finds a
                        // different watch each time until getWatch returns an empty name.
                        String name = "";
                        do
                        {
                            Watch watchDevice = new Watch(getAllWatchPortList());
                            name = watchDevice.getWatch();
                            if (name != "")
                            {
                                addWatchDevice(name, watchDevice);
                                // Code 0 tells setDeviceNameList to add this name to the UI.
                                bwFindDevices.ReportProgress(0, name);
                            }
                        } while (name != "");
                        if (_watchDevices.Count >= 1) {
                            _canLogin = true;
                        }
                    }

                    // Check names
                    List<String> removeNameList = new List<String>();
                    // Dead watches are collected first and removed after the loop, because
                    // removing from a dictionary while enumerating it makes the enumerator throw.
                    foreach (KeyValuePair<String, Watch> kv in _watchDevices)
                    {
                        if (kv.Value.isAlive() == false)
                        {
                            removeNameList.Add(kv.Key);
                        }
                        else
                        {
                            if (true != _pause)
                            {
                                // Code 2 asks the UI thread to check this watch's firmware; while
                                // gid is positive, this happens on every pass, about every 2 s.
                                if (Globals.values.profileData.gid > 0)  // User has login and need to check firmware.
                                    bwFindDevices.ReportProgress(2, kv.Value);
                            }
                        }
                    }
                    foreach (String name in removeNameList)
                    {
                        // The watch's background work is stopped before it leaves the registry;
                        // code 1 then removes its name from the UI.
                        _watchDevices[name].closeBackGroundWork();
                        removeWatchDevice(name);
                        bwFindDevices.ReportProgress(1, name);
                    }
                    // This sleep is only in the unpaused branch, so an unpaused pass takes about 2
                    // s plus probing time.
                    Thread.Sleep(2000);
                }
            }
        }

        /// <summary>
        /// Runs through ProgressChanged with the code in ProgressPercentage: codes 0 and 1 carry a
        /// port name, and codes 2 and 3 carry a Watch. Code 3 rechecks firmware only for a watch
        /// whose upgradeFail is set, and any other code is logged as an error.
        /// </summary>
        private void setDeviceNameList(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage == 0)
            {
                UIController.getUIs().setDeviceName((String)e.UserState);
            }
            else if (e.ProgressPercentage == 1)
            {
                UIController.getUIs().unsetDeviceName((String)e.UserState);
            }
            else if (e.ProgressPercentage == 2)
            {
                Watch watch = (Watch)e.UserState;
                watch.CheckUpgradeFirmware(false);
            }
            else if (e.ProgressPercentage == 3)
            {
                Watch watch = (Watch)e.UserState;
                if (watch.upgradeFail) // Care has been upgraded automatically. 
                    watch.CheckUpgradeFirmware(false);
            }
            else
            {
                Log.logger.error("Unkown state when searching devices");
            }
        }

        /// <summary>
        /// For a duplicate name, the first Watch is kept and the new one is dropped.
        /// </summary>
        private void addWatchDevice(String name, Watch obj)
        {
            lock (_watchDevicesLock)
            {
                // Should check the name. If not, exit dead lock.
                if (!_watchDevices.ContainsKey(name))
                {
                    Log.logger.info("[WatchSearch] Get Port: " + name);
                    _watchDevices.Add(name, obj);
                }
            }
        }

        /// <summary>
        /// Does nothing for an unknown name; Care also calls this when a probe can't write to its
        /// port.
        /// </summary>
        public void removeWatchDevice(String name)
        {
            lock (_watchDevicesLock)
            {
                if (_watchDevices.ContainsKey(name))
                {
                    Log.logger.info("[WatchSearch] Remove Port: " + name);
                    _watchDevices.Remove(name);
                }
            }
        }

        /// <summary>
        /// Returns null and logs an error for an unknown name.
        /// </summary>
        public Watch getWatchDevice(String name)
        {
            if (_watchDevices.ContainsKey(name))
                return _watchDevices[name];
            else
            {
                Log.logger.error("Cannot find this device by '" + name + "'");
                return null;
            }
        }

        /// <summary>
        /// Leaves out watches whose upgradeFail is set; getAllWatchPortList includes them and is
        /// the list the search passes to each new Watch.
        /// </summary>
        public List<String> getWatchPortList()
        {
            List<String> portList = new List<string>();
            foreach (KeyValuePair<String, Watch> kv in _watchDevices)
            {
                if (!kv.Value.upgradeFail) // Upgrade fail device cannnot be used in 3rd-party APP
                    portList.Add(kv.Key);
            }
            return portList;
        }

        public List<String> getAllWatchPortList()
        {
            List<String> portList = new List<string>();
            foreach (KeyValuePair<String, Watch> kv in _watchDevices)
            {
                portList.Add(kv.Key);
            }
            return portList;
        }

        /// <summary>
        /// For a duplicate name, the first Care is kept and the new one is dropped.
        /// </summary>
        public void addCareDevice(String name, Care obj)
        {
            lock (_careDevicesLock)
            {
                // Should check the name. If not, exit dead lock.
                if (!_careDevices.ContainsKey(name))
                {
                    Log.logger.info("[WatchSearch] Get Port: " + name);
                    _careDevices.Add(name, obj);
                }
            }
        }

        public Care getCareDevice(String name)
        {
            if (_careDevices.ContainsKey(name))
                return _careDevices[name];
            else
            {
                Log.logger.error("Cannot find this device by '" + name + "'");
                return null;
            }
        }

        public List<String> getCareDevicesList()
        {
            List<String> portList = new List<string>();
            foreach (KeyValuePair<String, Care> kv in _careDevices)
            {
                portList.Add(kv.Key);
            }
            return portList;
        }

        /// <summary>
        /// Checks only watches, not care devices.
        /// </summary>
        public Boolean isDeviceExisted(String name)
        {
            return _watchDevices.ContainsKey(name);
        }
    }
}
