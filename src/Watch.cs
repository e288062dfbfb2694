/*
 * Drives one serial-attached watch through a polled command-and-reply protocol, in a 9600-baud
 * text mode and a 460800-baud binary mode that a handshake switches it into. A sender method takes
 * the command lock, installs a receiver callback, sets _watchState, writes bytes and then sleeps
 * in steps until the receiver changes the state or releases the lock, or until a threshold passes.
 * Receivers gather chunks in _receiveBuff, compare them with a fixed reply or with _ackValue, and
 * then set the next state and receiver. getWatch finds the port, while syncData and
 * upgradeFirmware chain the steps on a background thread, where step failures arrive as
 * ConnectionLostException.
 */
namespace RunWatch {
    using System;
    using System.Collections.Generic;
    using System.IO.Ports;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Text;
    using System.Collections.Concurrent;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Windows.Forms;
    /// <summary>
    /// One instance serves one watch. Sender methods run on the caller's thread or on the worker
    /// thread, and the receiver callbacks run on the serial reader thread, so the fields below are
    /// shared between the two sides.
    /// </summary>
    public class Watch
    {
        // 私有變數
        private string _PortName;
        /// <summary>
        /// Ports that getWatch passes over. The caller's list is stored by reference, so later
        /// changes the caller makes to it also affect the search.
        /// </summary>
        private List<string> _otherPorts;
        /// <summary>
        /// Serial wrapper. The receiver last given to setDataReceiver gets the incoming data, and
        /// BaudRate is switched between 9600 for text commands and 460800 for binary ones.
        /// </summary>
        private SerialPortHandler connection;
        /// <summary>
        /// Monitor for _commandLock. The three lock methods take it, so the test and the set inside
        /// checkCommandLock happen as one step.
        /// </summary>
        private Object _commandAreaLock = new Object();
        /// <summary>
        /// Busy flag shared by senders and receivers. A sender sets it before writing, and a
        /// receiver clears it on an accepted reply, which ends the sender's poll in the binary
        /// steps.
        /// </summary>
        private bool _commandLock;
        /// <summary>
        /// Bytes received so far for the pending reply. Senders empty it before writing, and
        /// receivers append to it until the expected length or a CR LF ending is reached.
        /// </summary>
        private byte[] _receiveBuff;
        /// <summary>
        /// Type string taken from the series in the version reply, or from the registry in the
        /// loader case. getWatch reads an empty value as "no watch answered the text query".
        /// </summary>
        private string _watchType;
        private string _watchVersion;
        /// <summary>
        /// Series text from the version reply, or recovered from the registry. During an upgrade it
        /// is written to the registry with a four-digit suffix.
        /// </summary>
        private string _watchSeries;
        /// <summary>
        /// Raw timezone field of the version reply, kept as text. It stays null until a reply is
        /// parsed; Convert.ToInt32 turns null into 0 in CheckUpgradeFirmware.
        /// </summary>
        private string _watchTimezone;
        /// <summary>
        /// Number parsed from the memory reply; it is -1 until such a reply arrives.
        /// </summary>
        private int _memoryStatus;
        /// <summary>
        /// Total reply length that the size-driven receivers wait for, which is the data size plus
        /// 9 header bytes in the write and read steps.
        /// </summary>
        private int _ackSize;
        /// <summary>
        /// Bytes the next reply is compared with: the whole sent packet for write echoes, the
        /// 9-byte command for reads, or the first 5 command bytes for the checksum reply.
        /// </summary>
        private byte[] _ackValue;
        /// <summary>
        /// Lets CheckUpgradeFirmware ask the server once per instance for automatic checks; manual
        /// checks ignore it.
        /// </summary>
        private bool _continueCheckFwVersion;
        /// <summary>
        /// Set while a firmware write is under way or when the watch was found answering only the
        /// loader handshake. It selects the login-form dialogs and suppresses the step methods' own
        /// failure messages.
        /// </summary>
        private bool _upgradeFail;
        /// <summary>
        /// Worker thread for syncData or upgradeFirmware. A new worker is started only when this
        /// one is null or no longer alive.
        /// </summary>
        private Thread _watchBackground;
        /// <summary>
        /// Protocol step number, volatile so the sender's polling loops re-read what the receiver
        /// callbacks write. 1 is text idle and 7 is bootloader idle; the other values mark a
        /// pending reply or a finished binary step.
        /// </summary>
        private volatile int _watchState;
        /// <summary>
        /// Byte sum of the last dry-run read, set by DryRunState.
        /// </summary>
        private UInt32 _dryRunSum;
        /// <summary>
        /// Checksum the watch reported for the same range, set by DryRunCheckState. CheckDryRun
        /// compares it with the sum.
        /// </summary>
        private UInt32 _dryRunChecksum;

        /// <summary>
        /// Starts in text idle (state 1) with the lock free and _memoryStatus at -1. The connection
        /// gets IdleState as its first receiver, so data that arrives before any command is
        /// dropped, and ErrorReceiver as its second callback.
        /// </summary>
        public Watch(List<string> otherPorts)
        {
            _commandLock = false;
            _otherPorts = otherPorts;
            _receiveBuff = new byte[0];
            _watchType = "";
            _watchVersion = "";
            _watchSeries = "";
            _memoryStatus = -1;
            _watchState = 1;
            _ackSize = 0;
            _ackValue = new byte[0];
            _continueCheckFwVersion = true;
            _upgradeFail = false;
            _watchBackground = null;
            connection = new SerialPortHandler(IdleState, ErrorReceiver);
        }
        /// <summary>
        /// Returns the port name of a watch, or an empty string if none is found. A port counts as
        /// found when the text version query yields a type, or when it answers the loader
        /// handshake; in that case the series comes from the registry and _upgradeFail is set.
        /// Ports in _otherPorts, ports the device controller already lists, COM1, COM2 and ports
        /// that fail to connect are passed over.
        /// </summary>
        public string getWatch(){
            Boolean find = false;
            List<string> newPorts = connection.getPorts();
            // Reversed so that the last port in the list is tried first.
            newPorts.Reverse();
            foreach(string name in newPorts)
            {
                if((!_otherPorts.Contains(name)) && (!DeviceController.getInstance().getCareDevicesList().Contains(name)) 
                    && name != "COM1" && name != "COM2" && connection.connect(name)) 
                {
                    // Leaves _watchType empty if no parsable version reply arrives within
                    // waitThreshold.
                    queryDevInfo();
                    if (_watchType != "")
                    {
                        // After a good version reply the state is back at 1, so the memory query
                        // can run on the same open port.
                        queryMemoryInfo();
                        _PortName = name;
                        find = true;
                        // Breaking skips the close below, so the found port stays open for later
                        // commands.
                        break;
                    }
                    else
                    {
                        // No text reply came, so the binary handshake is tried at 460800 baud. A
                        // watch that answers it with the expected bytes ends in state 7, which is
                        // tested next.
                        checkBootloader();
                        if (_watchState == 7){
                            // Marker version. Because it is not empty, upgradeFirmwareBackground
                            // treats the watch as present even though no version was read.
                            _watchVersion = "reUpgrade";
                            // Series that upgradeFirmwareBackground saved before writing firmware.
                            // The user registry value is read first, and the machine-wide value is
                            // used when that decrypts to an empty string.
                            _watchSeries = EncDec.Decrypt(RegTable.GetRegistData("LatestType"), Globals.values.uniqueKey);
                            if (_watchSeries == ""){
                                _watchSeries = EncDec.Decrypt(RegTable.GetRegistDataFromLocalMachine("LatestType"), Globals.values.uniqueKey);
                            }
                            if (_watchSeries != ""){
                                // Drops the four-digit random suffix added when the series was
                                // stored; for example, a stored "ABC1234" gives "ABC".
                                _watchSeries = _watchSeries.Substring(0,_watchSeries.Length-4);
                                // Maps the recovered series to a type with the same marker tests
                                // as VersionState. "unknown", the series VersionState stores for a
                                // short reply, maps to the same type as the second marker, and any
                                // other series leaves the type empty.
                                if(_watchSeries.IndexOf("R120") >= 0)
                                    _watchType = "R120";
                                else if(_watchSeries.IndexOf("W770") >= 0)
                                    _watchType = "GW770";
                                else if(_watchSeries.IndexOf("unknown") >= 0)
                                    _watchType = "GW770";
                                else
                                    _watchType = "";
                            }
                            else{
                                _watchType = "";
                            }
                            // Flags the unfinished upgrade, so CheckUpgradeFirmware shows the
                            // re-upgrade prompt naming this series.
                            _upgradeFail = true;
                            _PortName = name;
                            find = true;
                            break;
                        }
                    }
                }
                // Runs for ports that were passed over, failed to connect or gave no usable
                // answer, and frees the port before the next one is tried.
                connection.close();
            }
            if (find)
                return _PortName;
            else
                return "";
        }
        public string getWatchType()
        {
            return _watchType;
        }
        public string getWatchVersion()
        {
            return _watchVersion;
        }
        /// <summary>
        /// Returns -1 until a memory reply has been parsed.
        /// </summary>
        public int getWatchUsage()
        {
            return _memoryStatus;
        }
        /// <summary>
        /// Returns the raw text field, which is null before the first parsed version reply.
        /// </summary>
        public string getWatchTimezone()
        {
            return _watchTimezone;
        }
        /// <summary>
        /// Closes the port only. A running worker is stopped by closeBackGroundWork, not here.
        /// </summary>
        public void destroy()
        {
            connection.close();
        }
        /// <summary>
        /// Test-and-set on the command lock: it returns true if the lock was already held;
        /// otherwise it takes the lock and returns false. Callers write !checkCommandLock() to
        /// enter a step holding the lock, and the loops written as while (checkCommandLock()) wait
        /// for a receiver to clear it. The poll that sees the lock cleared takes it again, which is
        /// why those steps end with unsetCommandLock.
        /// </summary>
        public bool checkCommandLock()
        {
            lock (_commandAreaLock)
            {
                if (_commandLock)
                    return true;
                _commandLock = true;
                return false;
            }
        }
        public bool upgradeFail
        {
            // Read-only view of _upgradeFail for code outside this class.
            get { return _upgradeFail; }
            private set { }
        }
        /// <summary>
        /// Clears the busy flag. Receivers call it on an accepted reply, and senders call it on
        /// timeout and at the end of a step.
        /// </summary>
        public void unsetCommandLock()
        {
            lock (_commandAreaLock)
            {
                _commandLock = false;
            }
        }
        /// <summary>
        /// Sets the flag without testing it. The retry loops call it before each write, so an
        /// attempt starts locked whatever the previous poll left.
        /// </summary>
        public void setCommandLock()
        {
            lock (_commandAreaLock)
            {
                _commandLock = true;
            }
        }
        /// <summary>
        /// XOR of the character codes of the text, skipping '*'. syncTime passes its command
        /// without the leading '$'; for "AB*" the result is 0x41 ^ 0x42 = 3.
        /// </summary>
        public int calCS(string ptrs)
        {
            int cs = 0;
            foreach (char cm in ptrs)
            {
                if (cm != '*')
                    cs = cs ^ cm;
            }
            return cs;
        }
        /// <summary>
        /// Returns a new array holding buff1 followed by buff2; for example, a 3-byte array and a
        /// 2-byte array give 5 bytes. Receivers replace _receiveBuff with the result rather than
        /// growing it in place.
        /// </summary>
        private byte[] concatBuffer(byte[] buff1, byte[] buff2)
        {
            byte[] buff = new byte[buff1.Length + buff2.Length];
            Buffer.BlockCopy(buff1, 0, buff, 0, buff1.Length);
            Buffer.BlockCopy(buff2, 0, buff, buff1.Length, buff2.Length);
            return buff;
        }

        //測試看是否還能對device進行指令
        public bool isAlive()
        {
            // Probes the link by writing one byte, and only in the two idle states 1 and 7. In any
            // other state a step is in progress, so true is returned without writing. False comes
            // only from writeData returning -1.
            byte[] cmd = {0x01};
            if ((_watchState == 1)||(_watchState == 7))
            {
                if (connection.writeData(cmd, 0, 1, 0) == -1) 
                {
                    return false;
                }
            }
            return true;
        }
        //停止當前執行的緒
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void closeBackGroundWork()
        {
            // The Synchronized attribute locks on the instance. Abort raises ThreadAbortException
            // in the worker, whose handler runs jumpBack to take the watch out of bootloader mode;
            // Join waits for that handler before the field is cleared.
            if (_watchBackground != null && _watchBackground.IsAlive)
            {
                _watchBackground.Abort();
                _watchBackground.Join();
                _watchBackground = null;
            }
        }
        /// <summary>
        /// Asks the firmware server whether a newer image exists. If the user confirms, it
        /// downloads the image and starts upgradeFirmware. Automatic checks happen once per
        /// instance, while a manual check runs each time and also reports "already latest" and
        /// server failures on the preference form.
        /// </summary>
        public void CheckUpgradeFirmware(Boolean manualUpgrade = false)
        {
            int gId = Globals.values.profileData.gid;
            // Derived from the watch's timezone field: a field of "-8" gives 20 - 8 = 12, and a
            // null field converts to 0 and gives 20.
            int timeZone = 20 - Math.Abs(Convert.ToInt32(_watchTimezone));
            string appVersion = Globals.values.APP_VERSION;
            string fwVersion = _watchVersion;
            string watchType = "0";
            if (_continueCheckFwVersion || manualUpgrade)
            {
                // Cleared before the request, so a failed automatic request is not repeated later
                // by this instance.
                _continueCheckFwVersion = false;
                FwVersionData appData = ServerController.servers.evravexServer.getServerFwVersion(_PortName, gId, timeZone, appVersion, fwVersion, watchType);
                // Proceeds only when the reply says to upgrade and carries a URL. An upgrade flag
                // with an empty URL falls through to the server-failure branch below.
                if (appData != null && appData.upgrade == true && appData.url != "")
                {
                    // The UI stays disabled while a dialog is open. Both the confirm path and the
                    // decline path below re-enable it.
                    UIController.getUIs().disableAll();
                    int confirmResult = -1;
                    // _upgradeFail is tested before manualUpgrade, so a watch stuck in its loader
                    // gets the login-form prompt naming its saved series. Without a saved series
                    // the user is told, and confirmResult 0 skips the download.
                    if (_upgradeFail)
                        if(_watchSeries != ""){
                            confirmResult = UIController.getUIs().showConfirmMessage(UIController.getUIs().loginFormUI,
                            String.Format(L10n.getL10nStr("ReUpgradeConfirmMessage"), _watchSeries),
                            L10n.getL10nStr("ProductionName"));
                        }else{
                            UIController.getUIs().showMessage(UIController.getUIs().loginFormUI,String.Format(L10n.getL10nStr("LoginWithoutDevices")),
                            L10n.getL10nStr("ProductionName"));
                            confirmResult = 0;
                        }
                    else if (manualUpgrade)
                        confirmResult = UIController.getUIs().showConfirmMessage(UIController.getUIs().preferenceFormUI,
                            String.Format(L10n.getL10nStr("NewFwVerMsg"), appData.newVersion),
                            L10n.getL10nStr("NewFwVerTitle"));
                    else if (_upgradeFail)
                        confirmResult = UIController.getUIs().showConfirmMessage(UIController.getUIs().loginFormUI,
                            String.Format(L10n.getL10nStr("NewFwVerMsg"), appData.newVersion),
                            L10n.getL10nStr("NewFwVerTitle"));
                    else
                        confirmResult = UIController.getUIs().showConfirmMessage(UIController.getUIs().mainFormUI,
                            String.Format(L10n.getL10nStr("NewFwVerMsg"), appData.newVersion),
                            L10n.getL10nStr("NewFwVerTitle"));
                    // 1 is the confirm answer. The image is downloaded to UPGRADE_FILE and the
                    // change log is opened before the upgrade starts.
                    if (confirmResult == 1)
                    {
                        ServerController.servers.evravexServer.DownloadFile(appData.url, Globals.values.UPGRADE_FILE);
                        EvraVexAPI.gotoUrl(appData.changeLog);
                        UIController.getUIs().enableAll();
                        // The download is judged only by whether UPGRADE_FILE exists afterwards.
                        if (File.Exists(Globals.values.UPGRADE_FILE))
                            this.upgradeFirmware();
                        else
                        {
                            if (manualUpgrade)
                                UIController.getUIs().showMessage(UIController.getUIs().preferenceFormUI, String.Format(L10n.getL10nStr("CantFindAnyFw")), L10n.getL10nStr("ProductionName"));
                            else
                                UIController.getUIs().showMessage(UIController.getUIs().mainFormUI, String.Format(L10n.getL10nStr("CantFindAnyFw")), L10n.getL10nStr("ProductionName"));
                        }
                    }
                    else
                        UIController.getUIs().enableAll();
                }
                else if (appData != null && appData.upgrade == false)
                {
                    if (manualUpgrade)
                        UIController.getUIs().showMessage(UIController.getUIs().preferenceFormUI, String.Format(L10n.getL10nStr("FWLastVersion")),
                            L10n.getL10nStr("NewVerTitle"));
                }
                else
                {
                    // Reached when the server returned no data, or said to upgrade without giving
                    // a URL.
                    Log.logger.error("[CheckFirmwareVersion] Cannot get version number from server.");
                    if (manualUpgrade)
                        UIController.getUIs().showMessage(UIController.getUIs().preferenceFormUI,
                            L10n.getL10nStr("ServerFail"),
                            L10n.getL10nStr("ProductionName"));
                    else if(_upgradeFail)
                        UIController.getUIs().showMessage(UIController.getUIs().loginFormUI,
                            L10n.getL10nStr("ServerFail"),
                            L10n.getL10nStr("ProductionName"));
                    else
                        UIController.getUIs().showMessage(UIController.getUIs().mainFormUI,
                            L10n.getL10nStr("ServerFail"),
                            L10n.getL10nStr("ProductionName"));
                }
            }
        }

        /// <summary>
        /// Sends the text version query and blocks until VersionState parses the reply and sets
        /// state 1, or until waitThreshold ms pass. It runs only from text idle with the lock free;
        /// otherwise it logs and returns, leaving the type and version as they were. On success the
        /// receiver fills type, version, timezone and series and releases the lock.
        /// </summary>
        public void queryDevInfo()
        {
            // Poll step in ms. The wait loop adds it once per sleep, so a 100 ms step against a
            // 3000 ms threshold polls 30 times.
            int queryInterval = Globals.values.sleepWhenProcess;
            // Fixed text command in the "$...*XX" shape ending in CR LF, the same shape syncTime
            // builds with calCS.
            string cmd = "$PTSI510,0*36\r\n";
            // The check takes the lock when it is free. If another step holds the lock, nothing is
            // sent and the else branch logs.
            if (_watchState == 1 && !checkCommandLock())
            {
                // The receiver is installed before the write, so no reply chunk reaches the
                // previous receiver.
                connection.setDataReceiver(VersionState);
                _watchState = 2;
                // Text commands use 9600 baud. The binary steps switch to 460800, so the rate is
                // set again for each text command.
                connection.BaudRate = 9600;
                // Cleared first, so getWatch can detect a missing reply from the empty type.
                _watchType = "";
                _watchVersion = "";
                _receiveBuff = new byte[0];
                setCommandLock();
                // A return value of 1 from writeData counts as sent. The length passed is
                // cmd.Length, which equals the byte count for this ASCII text.
                if (connection.writeData(Encoding.Default.GetBytes(cmd), 0, cmd.Length, 0) == 1)
                {
                    int waited = 0;
                    // VersionState sets 1 once it has parsed a reply; partial chunks keep the
                    // state at 2.
                    while (_watchState == 2)
                    {
                        waited += queryInterval;
                        Thread.Sleep(queryInterval);
                        if (waited >= Globals.values.waitThreshold)
                            break;
                    }
                    // On timeout, restore text idle and the idle receiver so that a late reply is
                    // ignored, and release the lock.
                    if (waited >= Globals.values.waitThreshold)
                    {
                        Log.logger.error("[QueryVersionSend] Cannot get the version");
                        connection.setDataReceiver(IdleState);
                        _watchState = 1;
                        unsetCommandLock();
                        return;
                    }
                }
                else
                {
                    // A write failure drops the port from the device controller and clears the
                    // device name in the UI.
                    Log.logger.error("[QueryVersionSend] Cannot get the version and cannot connect to the device");
                    DeviceController.getInstance().removeWatchDevice(_PortName);
                    UIController.getUIs().unsetDeviceName(_PortName);
                    return;
                }
            }
            else
            {
                Log.logger.error("[QueryVersionSend] Should not send this command at this time.");
            }
        }
        /// <summary>
        /// Same pattern as queryDevInfo, using the memory query, state 3 and MemoryState, and
        /// waiting up to waitThresholdForMemory. On success _memoryStatus holds the parsed number
        /// and the main form shows it. A write failure also sends the UI back to the main form.
        /// </summary>
        public void queryMemoryInfo() 
        {
            string cmd = "$PTSI1600,8*0D\r\n";
            int queryInterval = Globals.values.sleepWhenProcess;
            if (_watchState == 1 && !checkCommandLock())
            {
                connection.setDataReceiver(MemoryState);
                _watchState = 3;
                connection.BaudRate = 9600;
                _receiveBuff = new byte[0];
                setCommandLock();
                if (connection.writeData(Encoding.Default.GetBytes(cmd), 0, cmd.Length, 0) == 1)
                {
                    int waited = 0;
                    while (_watchState == 3)
                    {
                        waited += queryInterval;
                        Thread.Sleep(queryInterval);
                        if (waited >= Globals.values.waitThresholdForMemory)
                            break;
                    }
                    // The timeout also covers replies that MemoryState could not parse, because
                    // those paths leave the state at 3.
                    if (waited >= Globals.values.waitThresholdForMemory)
                    {
                        Log.logger.error("[QueryMemorySend] Cannot get the memory information");
                        connection.setDataReceiver(IdleState);
                        _watchState = 1;
                        unsetCommandLock();
                        return;
                    }
                }
                else
                {
                    Log.logger.error("[QueryMemorySend] Cannot get the memory information and cannot connect to the device");
                    DeviceController.getInstance().removeWatchDevice(_PortName);
                    UIController.getUIs().unsetDeviceName(_PortName);
                    UIController.getUIs().backToMainForm();
                    return;
                }
            }
            else
            {
                Log.logger.error("[QueryMemorySend] Should not send this command at this time.");
            }
        }
        /// <summary>
        /// Sends the text erase command and returns true if EraseState sees a reply ending in CR LF
        /// before eraseThreshold ms; the reply's content is not checked. It returns false on
        /// timeout, on a write failure (after dropping the device from the UI), or when the watch
        /// is not in text idle with the lock free.
        /// </summary>
        public bool eraseMemory()
        {
            string cmd = "$PTSI1600,9*0C\r\n";
            int queryInterval = Globals.values.sleepWhenProcess;
            if (_watchState == 1 && !checkCommandLock())
            {
                connection.setDataReceiver(EraseState);
                _watchState = 13;
                connection.BaudRate = 9600;
                _receiveBuff = new byte[0];
                setCommandLock();
                if (connection.writeData(Encoding.Default.GetBytes(cmd), 0, cmd.Length, 0) == 1)
                {
                    int waited = 0;
                    while (_watchState == 13)
                    {
                        waited += queryInterval;
                        Thread.Sleep(queryInterval);
                        if (waited >= Globals.values.eraseThreshold)
                            break;
                    }
                    if (waited >= Globals.values.eraseThreshold)
                    {
                        Log.logger.error("[EraseSend] Cannot erase the data in memory");
                        connection.setDataReceiver(IdleState);
                        _watchState = 1;
                        unsetCommandLock();
                        return false;
                    }
                    else
                    {
                        // EraseState has already restored text idle and released the lock.
                        return true;
                    }
                }
                else
                {
                    Log.logger.error("[EraseSend] Cannot erase the data in memory and cannot connect to the device");
                    DeviceController.getInstance().removeWatchDevice(_PortName);
                    UIController.getUIs().unsetDeviceName(_PortName);
                    UIController.getUIs().backToMainForm();
                    return false;
                }
            }
            else
            {
                Log.logger.error("[EraseSend] Should not send this command at this time.");
                return false;
            }
        }

        /// <summary>
        /// Sends the current UTC time as hex seconds and then moves the watch into bootloader mode.
        /// Each attempt writes the text command at 9600 baud, waits 1.6 s and calls
        /// checkBootloader, which sends the binary handshake at 460800 baud; on the expected reply
        /// SyncTimeState sets state 7 and releases the lock. Running out of retryThreshold throws
        /// ConnectionLostException.
        /// </summary>
        public void syncTime()
        {
            // Whole seconds since 1970-01-01 UTC, truncated by the int cast. The hex text follows,
            // so 255 becomes "FF".
            int timestamp = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            string hexTimestamp = timestamp.ToString("X");
            string syncTimeCmd = null;
            if (_watchState == 1 && !checkCommandLock())
            {
                // One type gets an extra trailing field before the '*'; the other types use the
                // shorter form.
                if (_watchType == "R120")
                    syncTimeCmd = String.Format(@"$PTSI998,0,{0},120*", hexTimestamp);
                else
                    syncTimeCmd = String.Format(@"$PTSI998,0,{0}*", hexTimestamp);
                if (syncTimeCmd != null)
                {
                    // The checksum covers the text after '$' up to the '*', which calCS skips. It
                    // is appended as two lowercase hex digits, so 3 becomes "03" and 0x4F becomes
                    // "4f".
                    int cs = calCS(syncTimeCmd.Substring(1, syncTimeCmd.Length - 1));
                    syncTimeCmd = syncTimeCmd + (cs < 0x10 ? "0" + Convert.ToString(cs, 16) : Convert.ToString(cs, 16)) + "\r\n";
                    // The handshake receiver is installed before the time command goes out, so any
                    // text reply to that command also lands in SyncTimeState's buffer until
                    // checkBootloader empties it.
                    connection.setDataReceiver(SyncTimeState);
                    _watchState = 4;
                    int retry = 0;
                    UIController.getUIs().msgFormUI.syncLab.Text = L10n.getL10nStr("Listen");
                    // A sent command adds one to retry, while a failed write adds two (once in the
                    // else branch and once after it). With retryThreshold 4 that allows four
                    // sends, or two failed writes.
                    while ( retry < Globals.values.retryThreshold)
                    {
                        connection.BaudRate = 9600;
                        _receiveBuff = new byte[0];
                        setCommandLock();
                        if (connection.writeData(Encoding.Default.GetBytes(syncTimeCmd), 0, syncTimeCmd.Length, 0) == 1)
                        {
                            Thread.Sleep(1600);
                            // checkBootloader returns true as soon as the state leaves 4 within
                            // its threshold.
                            if (checkBootloader())
                                break;
                        }
                        else
                            retry++;
                        retry++;
                        Thread.Sleep(Globals.values.sleepWhenRetry);
                    }
                    // Reached only when the loop ran out of tries; a break leaves retry below the
                    // threshold.
                    if (retry >= Globals.values.retryThreshold)
                    {
                        Log.logger.error("[SyncTimeSend] Cannot sync time.");
                        // Outside an upgrade, the watch is put back to text idle and the user is
                        // asked to reset it. During an upgrade the retry loop in
                        // upgradeFirmwareBackground reports the failure instead.
                        if (!_upgradeFail) {
                            connection.BaudRate = 9600;
                            connection.setDataReceiver(IdleState);
                            _watchState = 1;
                            UIController.getUIs().showMessage(UIController.getUIs().msgFormUI, L10n.getL10nStr("ResetByCombolKey"), L10n.getL10nStr("ProductionName"));
                            UIController.getUIs().msgFormUI.syncLab.Text = L10n.getL10nStr("DownlogRetry");
                            UIController.getUIs().msgFormUI.showBackBtn();
                        }
                        // Caught by syncDataBackground or upgradeFirmwareBackground, whose
                        // handlers reset the state to text idle.
                        throw new ConnectionLostException();
                    }
                }
                else
                {
                    Log.logger.error("[SyncTimeSend] Command cannot be set.");
                    return;
                }
            }
            else
            {
                Log.logger.error("[SyncTimeSend] Should not send this command at this time.");
            }
        }

        /// <summary>
        /// Sends the 4-byte handshake at 460800 baud and waits while the state is 4. It returns
        /// true if the state changes before waitThreshold, and false on timeout or write failure.
        /// SyncTimeState sets 7 on the expected four-byte reply and 1 on any other reply of four or
        /// more bytes, which is why getWatch also tests for 7 afterwards. In state 7 it returns
        /// true without sending, and it neither tests nor takes the command lock.
        /// </summary>
        public Boolean checkBootloader()
        {
            int queryInterval = Globals.values.sleepWhenProcess;
            if (_watchState == 7)
                return true;
            connection.setDataReceiver(SyncTimeState);
            _watchState = 4;
            connection.BaudRate = 460800;
            // Emptied after syncTime's 1.6 s wait, so bytes received before this point do not
            // count toward the four-byte handshake reply.
            _receiveBuff = new byte[0];
            if (connection.writeData(new byte[] { 0xA0, 0x0A, 0x50, 0x05 }, 0, 4, 0) == 1)
            {
                int waited = 0;
                while (_watchState == 4)
                {
                    waited += queryInterval;
                    Thread.Sleep(queryInterval);
                    if (waited >= Globals.values.waitThreshold)
                        break;
                }
                // A timeout leaves state 4 and the SyncTimeState receiver installed at 460800
                // baud. The caller decides what to restore.
                if (waited >= Globals.values.waitThreshold)
                {
                    return false;
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns the watch to text idle. From states 7, 6 or 8 it sends the 9-byte jump command
        /// at 460800 baud and waits for JumpBackState to see those exact 9 bytes echoed, which sets
        /// state 1 at 9600 baud and releases the lock. From state 4 it only resets to text idle,
        /// from state 1 it only releases the lock, and in any other state it logs and keeps the
        /// lock it took on entry.
        /// </summary>
        public void jumpBack()
        {
            int queryInterval = Globals.values.sleepWhenProcess;
            // Takes the lock when it is free. If another step holds the lock, nothing is sent and
            // the lock is left with its holder.
            if (!checkCommandLock())
            {
                // Boot Loader mode
                if ((_watchState == 7)||(_watchState == 6)||(_watchState == 8))
                {
                    // States 6 and 8 are accepted besides 7, so the jump can follow a helper-image
                    // load that stopped partway or finished.
                    connection.setDataReceiver(JumpBackState);
                    _watchState = 5;
                    connection.BaudRate = 460800;
                    _receiveBuff = new byte[0];
                    if (connection.writeData(new byte[] { 0xA8, 0, 20, 0, 8, 1, 0, 0, 0 }, 0, 9, 0) == 1)
                    {
                        int waited = 0;
                        while (_watchState == 5)
                        {
                            waited += queryInterval;
                            Thread.Sleep(queryInterval);
                            if (waited >= Globals.values.waitThreshold)
                                break;
                        }
                        // On timeout, fall back to bootloader idle and release the lock, leaving
                        // the watch in a state from which a later jumpBack can try again.
                        if (waited >= Globals.values.waitThreshold)
                        {
                            Log.logger.error("[JumpBackSend] Cannot jump back since timeout");
                            connection.setDataReceiver(BootloadIdleState);
                            _watchState = 7;
                            unsetCommandLock();
                            return;
                        }
                    }
                    else
                    {
                        Log.logger.error("[JumpBackSend] Cannot connect to the device");
                        connection.setDataReceiver(BootloadIdleState);
                        _watchState = 7;
                        unsetCommandLock();
                        return;
                    }
                }
                else
                {
                    // State 4 means the handshake reply is still pending, so nothing is sent and
                    // the text-mode receiver and state are restored.
                    if (_watchState == 4)
                    {
                        connection.setDataReceiver(IdleState);
                        _watchState = 1;
                        unsetCommandLock();
                        Log.logger.trace("[JumpBackSend] Be in the SyncTime state");
                        return;
                    }
                    else if (_watchState == 1)
                    {
                        unsetCommandLock();
                        Log.logger.trace("[JumpBackSend] Already in the idle state");
                        return;
                    }
                    else
                    {
                        Log.logger.error("[JumpBackSend] Cannot jump back in this state " + _watchState);
                        return;
                    }
                }
            }
            else
            {
                Log.logger.error("[JumpBackSend] Should not send this command at this time.");
                return;
            }
        }
        /// <summary>
        /// Starts syncDataBackground on a background thread. If a worker from this instance is
        /// still alive, the call does nothing.
        /// </summary>
        public void syncData()
        {
            if (_watchBackground == null || !_watchBackground.IsAlive)
            {
                _watchBackground = new Thread(new ThreadStart(this.syncDataBackground));
                _watchBackground.IsBackground = true;
                _watchBackground.Start();
            }
        }

        /// <summary>
        /// Full log download: read the version, enter bootloader mode through syncTime, load and
        /// verify the helper image, read the flash into OUPUT_FILE, wait for the upload, clear the
        /// uploaded records on the watch, then return to text mode and refresh memory usage. Device
        /// search is paused for the whole run and resumed in finally on every exit path.
        /// </summary>
        private void syncDataBackground()
        {
            try
            {
                DeviceController.getInstance().pauseSearch();
                UIController.getUIs().msgFormUI.initialStatus(true);
                queryDevInfo();
                // An empty version means no version reply was parsed, so no step runs and the user
                // is told.
                if (_watchVersion != "")
                {
                    syncTime();
                    installDlda();
                    checkDlda();
                    InitialDlda();
                    CheckDryRun();
                    downloadProcess();
                    // -1 marks the upload result as pending. The loop below polls until the value
                    // changes from -1 or uploadThreshold ms pass.
                    Globals.values.uploadSuccess = -1;
                    ServerController.servers.evravexServer.UploadInit();
                    int waited = 0;
                    int queryInterval = Globals.values.sleepWhenProcess;
                    while (Globals.values.uploadSuccess == -1)
                    {
                        waited += queryInterval;
                        Thread.Sleep(queryInterval);
                        if (waited >= Globals.values.uploadThreshold)
                            break;
                    }

                    Thread.Sleep(1000);
                    // Records are erased only when the upload reported 1 and the firmware is newer
                    // than a minimum for its type. Versions are compared as strings, so "1.00.18"
                    // passes a "1.00.17" limit.
                    if (Globals.values.uploadSuccess == 1 && ((_watchType == "GW770"&&_watchVersion.CompareTo("1.00.17")>0) || (_watchType == "R120"&&_watchVersion.CompareTo("1.00.07")>0) || (_watchType == "W770"&&_watchVersion.CompareTo("1.00.17")>0))){ //Downlog successfully
                        // Requires state 7, which downloadProcess leaves. It does nothing when no
                        // record in the downloaded file is flagged.
                        EraseSpecificRecords(); //Delete records from mcu memory
                    }else{
                        Log.logger.error("[SyncData] Do not erase data because upload failed.");
                    }
                    // Leaves bootloader mode. The 5 s sleep separates the jump from the text-mode
                    // memory query.
                    jumpBack();
                    Thread.Sleep(5000);
                    queryMemoryInfo();
                    UIController.getUIs().msgFormUI.showBackBtn();
                }
                else
                {
                    UIController.getUIs().showMessage(UIController.getUIs().msgFormUI, L10n.getL10nStr("CantFindDevice"), L10n.getL10nStr("ProductionName"));
                }
            }
            catch (ConnectionLostException)
            {
                // A step gave up: reset to text idle without sending the jump command, clearing
                // the lock and any partial reply.
                unsetCommandLock();
                _receiveBuff = new byte[0];
                connection.setDataReceiver(IdleState);
                _watchState = 1;
                Log.logger.info("[SyncData] Thread has already been aborted.");
            }
            catch (ThreadAbortException ex)
            {
                // Abort from closeBackGroundWork. The lock is cleared so that jumpBack can take
                // it, then cleared again for the jumpBack paths that return while still holding
                // it.
                unsetCommandLock();
                jumpBack(); //unlock watch
                unsetCommandLock();
                Log.logger.info("[SyncData] Thread has already been aborted. Message: " + ex.Message);
            }
            finally
            {
                // Runs on the normal path and on both exception paths.
                DeviceController.getInstance().resumeSearch();
            }
        }
        /// <summary>
        /// Prepares the status window with a progress bar sized to FLASH_MEMORY_SIZE;
        /// upgradeProcess later resets the maximum to the byte count it will write. It then starts
        /// upgradeFirmwareBackground unless a worker is still alive; the window is shown even when
        /// no thread starts.
        /// </summary>
        public void upgradeFirmware()
        {
            UIController.getUIs().hideAll();
            UIController.getUIs().ShowStatsForm();
            UIController.getUIs().msgFormUI.progressBar1.Maximum = Globals.values.FLASH_MEMORY_SIZE;
            UIController.getUIs().msgFormUI.progressBar1.Value = 0;
            if (_watchBackground == null || !_watchBackground.IsAlive)
            {
                _watchBackground = new Thread(new ThreadStart(this.upgradeFirmwareBackground));

                // Set Local Thread as A BackGround Thread
                // In C#, there are two types of threads.
                // A Background thread will be terminated when
                // its main program completes. BackGround thread
                // would not prevent the process from terminating.
                // Default setting is False therefore thread will
                // not run in background.
                //
                // We set this to true to close this thread
                // so that application don't need to wait for
                // this thread to complete.
                _watchBackground.IsBackground = true;
                _watchBackground.Start();
            }
        }
        /// <summary>
        /// Writes new firmware with up to upgradeRetryThreshold attempts. Before the first attempt,
        /// the current series plus a random four-digit suffix is encrypted into the registry, so
        /// getWatch can name the watch if it is later found stuck in its loader. An attempt enters
        /// bootloader mode, loads and verifies the helper image, writes the image with
        /// upgradeProcess, jumps back, and re-reads version and memory. A ConnectionLostException
        /// starts another attempt, and running out of attempts closes the application.
        /// </summary>
        private void upgradeFirmwareBackground()
        {
            DeviceController.getInstance().pauseSearch();
            UIController.getUIs().msgFormUI.initialStatus(!_upgradeFail);
            // After getWatch's loader path the state is 7, so this query is refused and
            // _watchVersion keeps its "reUpgrade" marker, which lets the attempt below proceed.
            queryDevInfo();
            int i = 0;
            Random rnd = new Random();
            // Series stored by an earlier unfinished upgrade, with its suffix removed. After a
            // successful attempt it is put back in the registry if it differs from the current
            // series.
            string originWatchSeries = EncDec.Decrypt(RegTable.GetRegistData("LatestType"),Globals.values.uniqueKey);
            if (originWatchSeries != ""){
                originWatchSeries = originWatchSeries.Substring(0,originWatchSeries.Length-4);
            }
            // rnd.Next(1000, 9999) returns 1000 to 9998, so the suffix is always four digits,
            // which is the length getWatch and the line above strip.
            RegTable.SetRegistData("LatestType", EncDec.Encrypt(_watchSeries+rnd.Next(1000,9999).ToString(),Globals.values.uniqueKey));
            // i counts failed attempts. Success, a missing watch or an abort leave the loop
            // through break.
            while (i < Globals.values.upgradeRetryThreshold)
            {
                try
                {
                    if (_watchVersion != "")
                    {
                        UIController.getUIs().msgFormUI.initialStatus(!_upgradeFail);
                        // A watch already marked as failed that answers the loader handshake goes
                        // straight to state 7; otherwise text idle is assumed and syncTime makes
                        // the switch. _upgradeFail is set in both branches, so any failure from
                        // here on is handled as a broken upgrade and the step methods hold back
                        // their own messages.
                        if ((_upgradeFail) && checkBootloader()){
                            _upgradeFail = true;
                            connection.setDataReceiver(BootloadIdleState);
                            _watchState = 7;
                        }else{
                            _upgradeFail = true;
                            connection.setDataReceiver(IdleState);
                            _watchState = 1;
                            syncTime();
                        }
                        // These steps require states 7, 8, 15, 10 and 18 in turn. A step that
                        // finds another state logs and returns without throwing, so the steps
                        // after it also decline.
                        installDlda();
                        checkDlda();
                        InitialDlda();
                        CheckDryRun();
                        upgradeProcess();
                        jumpBack();
                        Thread.Sleep(5000);
                        queryDevInfo();
                        queryMemoryInfo();
                        // Clears the saved series when it matches the current one or none was
                        // saved; otherwise the earlier series is restored with a fresh suffix.
                        if(_watchSeries == originWatchSeries || originWatchSeries == ""){
                            RegTable.SetRegistData("LatestType", "");
                        }else{
                            RegTable.SetRegistData("LatestType", EncDec.Encrypt(originWatchSeries+rnd.Next(1000,9999).ToString(),Globals.values.uniqueKey));
                        }
                        UIController.getUIs().msgFormUI.btnBack.Visible = true;
                        UIController.getUIs().msgFormUI.progressBar1.Visible = false;
                        // Cleared last, so the flag stays set if anything above throws.
                        _upgradeFail = false;
                    }
                    else
                    {
                        UIController.getUIs().showMessage(UIController.getUIs().msgFormUI, L10n.getL10nStr("CantFindDevice"),
                            L10n.getL10nStr("ProductionName"));
                    }
                    break;
                }
                catch (ConnectionLostException)
                {
                    // A step gave up: reset to text idle and fall through to count the attempt.
                    // _upgradeFail stays true, so the next attempt tries the loader handshake
                    // first.
                    unsetCommandLock();
                    connection.setDataReceiver(IdleState);
                    _watchState = 1;
                    Log.logger.info("[UpgradeFirmware] Thread has already been aborted.");
                }
                catch (ThreadAbortException ex)
                {
                    // Abort from closeBackGroundWork. The lock is released so that jumpBack can
                    // run, and cleared again for the jumpBack paths that keep it.
                    _receiveBuff = new byte[0];
                    unsetCommandLock();
                    jumpBack(); //unlock watch
                    _upgradeFail = false;
                    unsetCommandLock();
                    Log.logger.info("[UpgradeFirmware] Thread has already been aborted. Message: " + ex.Message);
                    break;
                }
                finally
                {
                    // Drops any partial reply before the next attempt or the exit.
                    _receiveBuff = new byte[0];
                }
                i++;
                // After the last attempt the user is told the count and the application exits;
                // earlier failures show a retry notice instead.
                if (i >= Globals.values.upgradeRetryThreshold)
                {
                    UIController.getUIs().showMessage(UIController.getUIs().msgFormUI, String.Format(L10n.getL10nStr("ReUpgradeFail"),Globals.values.upgradeRetryThreshold),
                        L10n.getL10nStr("ProductionName"));
                    Application.Exit();
                    break;
                }else{
                    UIController.getUIs().showMessage(UIController.getUIs().msgFormUI, L10n.getL10nStr("ReUpgradeAlarmMessage"),
                        L10n.getL10nStr("ProductionName"));
                }
            }
            DeviceController.getInstance().resumeSearch();
        }

        /// <summary>
        /// Loads the helper image from the DlDa resource into a watch in bootloader mode, starting
        /// at resource offset 0x410. Each write packet carries 9 header bytes plus a data chunk,
        /// and InstallDldaState accepts it when the watch echoes the whole packet, releasing the
        /// lock. A chunk is resent up to retryThreshold times on timeout or write failure before
        /// ConnectionLostException is thrown. The method ends in state 8 with the lock released.
        /// </summary>
        private void installDlda()
        {
            int byteIndex = 0x410;
            int procSize = Globals.values.procSize;
            int queryInterval = Globals.values.sleepWhenProcess;
            if (_watchState == 7 && !checkCommandLock())
            {
                UIController.getUIs().msgFormUI.syncLab.Text = L10n.getL10nStr("CheckDlda");
                connection.setDataReceiver(InstallDldaState);
                _watchState = 6;
                connection.BaudRate = 460800;
                // Full chunks are sent here. For a resource of 0x410 + 600 bytes and procSize 256,
                // byteIndex takes 1040 and 1296; at 1552 the test 1552 < 1384 fails and the loop
                // ends.
                for (byteIndex = 0x410; byteIndex < RunWatch.Properties.Resources.DlDa.Length - procSize; byteIndex += procSize) {
                    procSize = Globals.values.procSize;
                    // The expected reply is the echo of the whole packet, so its length equals the
                    // packet length.
                    _ackSize = procSize + 9;
                    _ackValue = new byte[_ackSize];
                    _ackValue[0] = (byte)Globals.GlobalValue.Cmd.BOOT_ROM_WRITE_CMD;
                    // Bytes 1 and 2 hold the chunk's offset from 0x410 in BitConverter's byte
                    // order (little-endian on x86 and x64): the first chunk gets 0 and the second
                    // gets procSize.
                    Buffer.BlockCopy(BitConverter.GetBytes(byteIndex - 0x410), 0, _ackValue, 1, 2);
                    // Bytes 3 to 8 are copied from this fixed run.
                    byte[] cs = {0x00, 0x20, 0x80, 0x00, 0x00, 0x00};
                    Buffer.BlockCopy(cs, 0, _ackValue, 3, 6);
                    Buffer.BlockCopy(RunWatch.Properties.Resources.DlDa, byteIndex, _ackValue, 9, procSize);
                    int retry = 0;
                    while (retry < Globals.values.retryThreshold)
                    {
                        _receiveBuff = new byte[0];
                        setCommandLock();
                        if (connection.writeData(_ackValue, 0, _ackValue.Length, 0) == 1)
                        {
                            int waited = 0;
                            // Waits for InstallDldaState to release the lock. The poll that sees
                            // the release takes the lock again; the next setCommandLock repeats
                            // that, and the method's end clears it.
                            while (checkCommandLock())
                            {
                                waited += queryInterval;
                                Thread.Sleep(queryInterval);
                                if (waited >= Globals.values.waitThreshold)
                                    break;
                            }
                            // A reply in time ends the retries for this chunk.
                            if (waited < Globals.values.waitThreshold)
                                break;

                            retry++;
                            if (retry >= Globals.values.retryThreshold)
                            {
                                Log.logger.error("[InstallDldaSend] Cannot download Dlda.");
                                if (!_upgradeFail) {
                                    UIController.getUIs().showMessage(UIController.getUIs().msgFormUI, L10n.getL10nStr("ResetByCombolKey"), L10n.getL10nStr("ProductionName"));
                                    UIController.getUIs().msgFormUI.syncLab.Text = L10n.getL10nStr("DownlogRetry");
                                    UIController.getUIs().msgFormUI.showBackBtn();
                                }
                                throw new ConnectionLostException();
                            }
                            Thread.Sleep(Globals.values.sleepWhenRetry);
                        }
                        else
                        {
                            retry++;
                            if (retry >= Globals.values.retryThreshold)
                            {
                                Log.logger.error("[InstallDldaSend] Cannot connect to the device");
                                if (!_upgradeFail) {
                                    UIController.getUIs().msgFormUI.syncLab.Text = L10n.getL10nStr("DownlogRetry");
                                    UIController.getUIs().unsetDeviceName(_PortName);
                                    UIController.getUIs().msgFormUI.showBackBtn();
                                }
                                throw new ConnectionLostException();
                            }
                            Thread.Sleep(Globals.values.sleepWhenRetry);
                        }
                    }
                }
                // The loop ends only when this holds, so the final, possibly shorter chunk is sent
                // here; in the example above it is 1640 - 1552 = 88 bytes.
                if (byteIndex >= RunWatch.Properties.Resources.DlDa.Length - procSize) {
                    procSize = RunWatch.Properties.Resources.DlDa.Length - byteIndex;
                    _ackSize = procSize + 9;
                    _ackValue = new byte[_ackSize];
                    _ackValue[0] = (byte)Globals.GlobalValue.Cmd.BOOT_ROM_WRITE_CMD;
                    Buffer.BlockCopy(BitConverter.GetBytes(byteIndex - 0x410), 0, _ackValue, 1, 2);
                    byte[] cs = {0x00, 0x20, 0x80, 0x00, 0x00, 0x00};
                    Buffer.BlockCopy(cs, 0, _ackValue, 3, 6);
                    // Byte 5 of the header is overwritten with the low byte of the final chunk's
                    // size, while the full chunks keep the value from the fixed run.
                    Buffer.BlockCopy(BitConverter.GetBytes(procSize), 0, _ackValue, 5, 1);
                    Buffer.BlockCopy(RunWatch.Properties.Resources.DlDa, byteIndex, _ackValue, 9, procSize);
                    int retry = 0;
                    while (retry < Globals.values.retryThreshold)
                    {
                        _receiveBuff = new byte[0];
                        setCommandLock();
                        if (connection.writeData(_ackValue, 0, _ackValue.Length, 0) == 1)
                        {
                            int waited = 0;
                            while (checkCommandLock())
                            {
                                waited += queryInterval;
                                Thread.Sleep(queryInterval);
                                if (waited >= Globals.values.waitThreshold)
                                    break;
                            }
                            if (waited < Globals.values.waitThreshold)
                                break;

                            retry++;
                            if (retry >= Globals.values.retryThreshold)
                            {
                                Log.logger.error("[InstallDldaSend] Cannot download Dlda.");
                                if (!_upgradeFail) {
                                    UIController.getUIs().showMessage(UIController.getUIs().msgFormUI, L10n.getL10nStr("ResetByCombolKey"), L10n.getL10nStr("ProductionName"));
                                    UIController.getUIs().msgFormUI.syncLab.Text = L10n.getL10nStr("DownlogRetry");
                                    UIController.getUIs().msgFormUI.showBackBtn();
                                }
                                throw new ConnectionLostException();
                            }
                            Thread.Sleep(Globals.values.sleepWhenRetry);
                        }
                        else
                        {
                            retry++;
                            if (retry >= Globals.values.retryThreshold)
                            {
                                Log.logger.error("[InstallDldaSend] Cannot connect to the device");
                                if (!_upgradeFail) {
                                    UIController.getUIs().msgFormUI.syncLab.Text = L10n.getL10nStr("DownlogRetry");
                                    UIController.getUIs().unsetDeviceName(_PortName);
                                    UIController.getUIs().msgFormUI.showBackBtn();
                                }
                                throw new ConnectionLostException();
                            }
                            Thread.Sleep(Globals.values.sleepWhenRetry);
                        }
                    }
                }
                // State 8 is the precondition of checkDlda.
                connection.setDataReceiver(InstallDldaOKState);
                _watchState = 8;
                connection.BaudRate = 460800;
                unsetCommandLock();
                Log.logger.trace("[InstallDldaSend] Install Dlda successfully.");
            }
            else
            {
                Log.logger.error("[InstallDldaSend] Should not send this command at this time.");
            }
        }

        /// <summary>
        /// After the helper image is loaded, sends a 9-byte check command in bootloader mode and
        /// waits for CheckDldaState to match a fixed 9-byte reply, which sets state 15 and releases
        /// the lock. The back button is hidden from here on. The retry loop is left only by a reply
        /// in time or by the exception.
        /// </summary>
        private void checkDlda()
        {
            int queryInterval = Globals.values.sleepWhenProcess;
            if (_watchState == 8 && !checkCommandLock())
            {
                UIController.getUIs().msgFormUI.btnBack.Visible = false;
                byte[] cmd = { 0xA4, 00, 00, 00, 0x20, 00, 28, 00, 00 };
                connection.setDataReceiver(CheckDldaState);
                _watchState = 14;
                connection.BaudRate = 460800;

                int retry = 0;
                while (retry < Globals.values.retryThreshold)
                {
                    _receiveBuff = new byte[0];
                    setCommandLock();
                    if (connection.writeData(cmd, 0, cmd.Length, 0) == 1)
                    {
                        int waited = 0;
                        // A mismatched reply switches the receiver to bootloader idle and keeps
                        // the lock held, so this poll runs to its timeout and counts as a retry.
                        while (checkCommandLock())
                        {
                            waited += queryInterval;
                            Thread.Sleep(queryInterval);
                            if (waited >= Globals.values.waitThreshold)
                                break;
                        }
                        if (waited < Globals.values.waitThreshold)
                            break;

                        retry++;
                        if (retry >= Globals.values.retryThreshold)
                        {
                            Log.logger.error("[CheckDldaSend] Cannot send Dlda checksum command.");
                            if (!_upgradeFail) {
                                UIController.getUIs().showMessage(UIController.getUIs().msgFormUI, L10n.getL10nStr("DownlogRetry"),
                                     L10n.getL10nStr("ProductionName"));
                                UIController.getUIs().msgFormUI.syncLab.Text = L10n.getL10nStr("DownlogRetry");
                                UIController.getUIs().msgFormUI.showBackBtn();
                            }
                            throw new ConnectionLostException();
                        }
                        Thread.Sleep(Globals.values.sleepWhenRetry);
                    }
                    else
                    {
                        retry++;
                        if (retry >= Globals.values.retryThreshold)
                        {
                            Log.logger.error("[CheckDldaSend] Cannot send Dlda checksum command and connect to the device.");
                            if (!_upgradeFail) {
                                UIController.getUIs().msgFormUI.syncLab.Text = L10n.getL10nStr("DownlogRetry");
                                UIController.getUIs().unsetDeviceName(_PortName);
                                UIController.getUIs().msgFormUI.showBackBtn();
                            }
                            throw new ConnectionLostException();
                        }
                        Thread.Sleep(Globals.values.sleepWhenRetry);
                    }
                }
                Log.logger.trace("[CheckDldaSend] Checking Dlda successed.");
                unsetCommandLock();
            }
            else
            {
                Log.logger.error("[CheckDldaSend] Should not send this command at this time.");
            }
        }

        /// <summary>
        /// Sends the 9-byte initialise command from state 15 and waits for InitialDldaState to see
        /// it echoed byte for byte, which sets state 10 and releases the lock. Retries and failures
        /// are handled as in checkDlda.
        /// </summary>
        private void InitialDlda()
        {
            int queryInterval = Globals.values.sleepWhenProcess;
            if (_watchState == 15 && !checkCommandLock())
            { // 15 Checking state is the same as OKstate
                byte[] cmd = { 0xA8, 00, 00, 00, 0x20, 0x01, 0x00, 0x00, 0x00 };
                connection.setDataReceiver(InitialDldaState);
                _watchState = 9;
                connection.BaudRate = 460800;

                int retry = 0;
                while (retry < Globals.values.retryThreshold)
                {
                    _receiveBuff = new byte[0];
                    setCommandLock();
                    if (connection.writeData(cmd, 0, cmd.Length, 0) == 1)
                    {
                        int waited = 0;
                        while (checkCommandLock())
                        {
                            waited += queryInterval;
                            Thread.Sleep(queryInterval);
                            if (waited >= Globals.values.waitThreshold)
                                break;
                        }
                        if (waited < Globals.values.waitThreshold)
                            break;

                        retry++;
                        if (retry >= Globals.values.retryThreshold)
                        {
                            Log.logger.error("[InitialDldaSend] Cannot initialize download agent.");
                            if (!_upgradeFail) {
                                UIController.getUIs().msgFormUI.syncLab.Text = L10n.getL10nStr("DownlogRetry");
                                UIController.getUIs().msgFormUI.showBackBtn();
                            }
                            throw new ConnectionLostException();
                        }
                        Thread.Sleep(Globals.values.sleepWhenRetry);
                    }
                    else
                    {
                        retry++;
                        if (retry >= Globals.values.retryThreshold)
                        {
                            Log.logger.error("[InitialDldaSend] Cannot initialize download agent and connect to the device.");
                            if (!_upgradeFail) {
                                UIController.getUIs().msgFormUI.syncLab.Text = L10n.getL10nStr("DownlogRetry");
                                UIController.getUIs().unsetDeviceName(_PortName);
                                UIController.getUIs().msgFormUI.showBackBtn();
                            }
                            throw new ConnectionLostException();
                        }
                        Thread.Sleep(Globals.values.sleepWhenRetry);
                    }
                }
                connection.setDataReceiver(InitialDldaOKState);
                _watchState = 10;
                connection.BaudRate = 460800;
                Log.logger.trace("[InitialDldaSend] Download agent initialization successed.");
                unsetCommandLock();
            }
            else 
            {
                Log.logger.error("[InitialDldaSend] Should not send this command at this time.");
            }
        }

        /// <summary>
        /// Verifies reads through the helper image. dryRunTimes consecutive blocks of procSize
        /// bytes, starting at 0x8001400, are read and byte-summed by DryRunState, and each sum is
        /// compared with the checksum the watch reports for the same block through
        /// DryRunCheckState. A mismatch repeats the same block. The method ends in state 18 with
        /// the lock released, which downloadProcess and upgradeProcess require.
        /// </summary>
        private void CheckDryRun()
        {
            int queryInterval = Globals.values.sleepWhenProcess;
            int procSize = Globals.values.procSize;
            // Start address of the reads, advanced by procSize for each verified block: with
            // procSize 256 the first three blocks are at 0x8001400, 0x8001500 and 0x8001600.
            int address = 0x8001400;
            if (_watchState == 10 && !checkCommandLock())
            {
                int dryRunError = 0;
                int dryRunTimes = 0;
                while (dryRunTimes < Globals.values.dryRunTimes)
                {
                    // The read reply is the 9-byte command echoed plus the data. _ackValue is the
                    // command itself, which DryRunState compares with the reply's first 9 bytes.
                    _ackSize = procSize + 9;
                    _ackValue = new byte[9];
                    _ackValue[0] = (byte)Globals.GlobalValue.Cmd.BOOT_ROM_READ_CMD;
                    // Header layout: opcode, then a 4-byte address and a 4-byte length, both in
                    // BitConverter byte order.
                    Buffer.BlockCopy(BitConverter.GetBytes(address), 0, _ackValue, 1, 4);
                    Buffer.BlockCopy(BitConverter.GetBytes(procSize), 0, _ackValue, 5, 4);
                    connection.setDataReceiver(DryRunState);
                    _watchState = 16;
                    connection.BaudRate = 460800;

                    int retry = 0;
                    while (retry < Globals.values.retryThreshold)
                    {
                        _receiveBuff = new byte[0];
                        setCommandLock();
                        if (connection.writeData(_ackValue, 0, _ackValue.Length, 0) == 1)
                        {
                            int waited = 0;
                            while (checkCommandLock())
                            {
                                waited += queryInterval;
                                Thread.Sleep(queryInterval);
                                if (waited >= Globals.values.waitThreshold)
                                    break;
                            }
                            if (waited < Globals.values.waitThreshold)
                                break;

                            retry++;
                            if (retry >= Globals.values.retryThreshold)
                            {
                                Log.logger.error("[CheckDryRunSend] Cannot initialize dryrun process.");
                                if (!_upgradeFail) {
                                    UIController.getUIs().msgFormUI.syncLab.Text = L10n.getL10nStr("DownlogRetry");
                                    UIController.getUIs().msgFormUI.showBackBtn();
                                }
                                throw new ConnectionLostException();
                            }
                            Thread.Sleep(Globals.values.sleepWhenRetry);
                        }
                        else
                        {
                            retry++;
                            if (retry >= Globals.values.retryThreshold)
                            {
                                Log.logger.error("[CheckDryRunSend] Cannot initialize dryrun process and connect to the device.");
                                if (!_upgradeFail) {
                                    UIController.getUIs().msgFormUI.syncLab.Text = L10n.getL10nStr("DownlogRetry");
                                    UIController.getUIs().unsetDeviceName(_PortName);
                                    UIController.getUIs().msgFormUI.showBackBtn();
                                }
                                throw new ConnectionLostException();
                            }
                            Thread.Sleep(Globals.values.sleepWhenRetry);
                        }
                    }

                    // The checksum command is opcode, address and length. _ackValue keeps only its
                    // first 5 bytes, because DryRunCheckState compares the reply's first 5 bytes
                    // and reads the last 4 as the checksum.
                    _ackValue = new byte[5];
                    _ackValue[0] = (byte)Globals.GlobalValue.Cmd.BOOT_ROM_CHECKSUM_CMD;
                    Buffer.BlockCopy(BitConverter.GetBytes(address), 0, _ackValue, 1, 4);
                    byte[] cmd = new byte[9];
                    Buffer.BlockCopy(_ackValue, 0, cmd, 0, 5);
                    Buffer.BlockCopy(BitConverter.GetBytes(procSize), 0, cmd, 5, 4);
                    connection.setDataReceiver(DryRunCheckState);
                    _watchState = 17;
                    connection.BaudRate = 460800;

                    retry = 0;
                    while (retry < Globals.values.retryThreshold)
                    {
                        _receiveBuff = new byte[0];
                        setCommandLock();
                        if (connection.writeData(cmd, 0, cmd.Length, 0) == 1)
                        {
                            int waited = 0;
                            while (checkCommandLock())
                            {
                                waited += queryInterval;
                                Thread.Sleep(queryInterval);
                                if (waited >= Globals.values.waitThreshold)
                                    break;
                            }
                            if (waited < Globals.values.waitThreshold)
                                break;

                            retry++;
                            if (retry >= Globals.values.retryThreshold)
                            {
                                Log.logger.error("[CheckDryRunSend] Cannot initialize dryrun process.");
                                if (!_upgradeFail) {
                                    UIController.getUIs().msgFormUI.syncLab.Text = L10n.getL10nStr("DownlogRetry");
                                    UIController.getUIs().msgFormUI.showBackBtn();
                                }
                                throw new ConnectionLostException();
                            }
                            Thread.Sleep(Globals.values.sleepWhenRetry);
                        }
                        else
                        {
                            retry++;
                            if (retry >= Globals.values.retryThreshold)
                            {
                                Log.logger.error("[CheckDryRunSend] Cannot initialize dryrun process and connect to the device.");
                                if (!_upgradeFail) {
                                    UIController.getUIs().msgFormUI.syncLab.Text = L10n.getL10nStr("DownlogRetry");
                                    UIController.getUIs().unsetDeviceName(_PortName);
                                    UIController.getUIs().msgFormUI.showBackBtn();
                                }
                                throw new ConnectionLostException();
                            }
                            Thread.Sleep(Globals.values.sleepWhenRetry);
                        }
                    }
                    // Compared after both replies; for example, data bytes 01, 02 and FF sum to
                    // 258, which must equal the reported value.
                    if (_dryRunSum != _dryRunChecksum)
                    {
                        // dryRunError is not reset between blocks, so retryThreshold limits the
                        // mismatches over the whole run.
                        dryRunError++;
                        if (dryRunError >= Globals.values.retryThreshold) {
                            Log.logger.error("[DryRunSend] Checksum is not correct and the error times is over 4 times.");
                            if (!_upgradeFail) {
                                UIController.getUIs().msgFormUI.syncLab.Text = L10n.getL10nStr("DownlogRetry");
                                UIController.getUIs().msgFormUI.showBackBtn();
                            }
                            throw new ConnectionLostException();
                        }
                    }
                    else 
                    {
                        address += procSize;
                        dryRunTimes++;
                    }
                }
                connection.setDataReceiver(DryRunOKState);
                _watchState = 18;
                connection.BaudRate = 460800;
                Log.logger.trace("[DryRunSend] Dryrun process successed.");
                unsetCommandLock();
            }
            else {
                Log.logger.error("[DryRunSend] Should not send this command at this time.");
            }
        }

        /// <summary>
        /// After a successful upload, tells the watch which stored records to clear. Two 4-byte
        /// values in the downloaded OUPUT_FILE select the active table, a record is listed when its
        /// flag byte equals 0x55, and the 1-based indices are written in one packet in bootloader
        /// mode. EraseSpecificRecordsState accepts the packet when it is echoed. Nothing is sent
        /// when the two values are equal or no record is flagged.
        /// </summary>
        private void EraseSpecificRecords()
        {
            UInt32 mcuFlagStart1 = BitConverter.ToUInt32(Globals.functions.ReadBytes(Globals.values.OUPUT_FILE, Globals.values.runStartPosition1, 4),0);
            UInt32 mcuFlagStart2 = BitConverter.ToUInt32(Globals.functions.ReadBytes(Globals.values.OUPUT_FILE, Globals.values.runStartPosition2, 4),0);
            int mcuFlagStart = 0;
            int numberOfRecord = 0;
            // 88 index slots, which fill packet bytes 17 to 104.
            byte[] RecordIndex = new byte[88];
            // An all-ones value (UInt32.MaxValue) in one slot selects the other slot; otherwise
            // the larger value wins, so 5 at the first position and 3 at the second selects
            // runStartPosition1.
            if (mcuFlagStart1 == UInt32.MaxValue)
            {
                mcuFlagStart = Globals.values.runStartPosition2;
            }
            else if (mcuFlagStart2 == UInt32.MaxValue)
            {
                mcuFlagStart = Globals.values.runStartPosition1;
            }
            else if (mcuFlagStart1 > mcuFlagStart2)
            {
                mcuFlagStart = Globals.values.runStartPosition1;
            }
            else if (mcuFlagStart2 > mcuFlagStart1)
            {
                mcuFlagStart = Globals.values.runStartPosition2;
            }
            else
            {
                return;
            }
            // The flag byte of record i sits at 16 + mcuFlagStart + i*48, so with mcuFlagStart
            // 1000, record 2's flag is at byte 1112. Flagged records are stored as i + 1: records
            // 0 and 2 give {1, 3} and numberOfRecord 2.
            for (int i = 0; i < Globals.values.MaxNumRecords; i++)
            {
                byte[] accessFlag = Globals.functions.ReadBytes(Globals.values.OUPUT_FILE, 16 + mcuFlagStart + i * 48, 1);
                if (accessFlag[0] == 0x55)
                {
                    RecordIndex[numberOfRecord++] = (byte)(i + 1);
                }
            }
            if (numberOfRecord > 0)
            {
                int queryInterval = Globals.values.sleepWhenProcess;
                // Runs only in bootloader idle, the state downloadProcess leaves.
                if (_watchState == 7 && !checkCommandLock())
                {
                    // Layout: byte 0 is the opcode, bytes 1-4 and 5-8 are two words in
                    // BitConverter byte order, bytes 9-12 are four fixed bytes, bytes 13-16 are
                    // the record count, and bytes 17 onward are the index list.
                    _ackSize = 32 + 9 + 48 + 16; // 105 bytes
                    _ackValue = new byte[_ackSize];
                    _ackValue[0] = (byte)Globals.GlobalValue.Cmd.BOOT_ROM_WRITE_CMD;
                    Buffer.BlockCopy(BitConverter.GetBytes(0x7000), 0, _ackValue, 1, 4);
                    Buffer.BlockCopy(BitConverter.GetBytes(0x60), 0, _ackValue, 5, 4);
                    _ackValue[9] = 0x57;
                    _ackValue[10] = 0x37;
                    _ackValue[11] = 0x37;
                    _ackValue[12] = 0x30; 
                    Buffer.BlockCopy(BitConverter.GetBytes(numberOfRecord), 0, _ackValue, 13, 4);
                    Buffer.BlockCopy(RecordIndex, 0, _ackValue, 17, RecordIndex.Length);
                    connection.setDataReceiver(EraseSpecificRecordsState);
                    _watchState = 19;
                    connection.BaudRate = 460800;
                    _receiveBuff = new byte[0];
                    setCommandLock();
                    if (connection.writeData(_ackValue, 0, _ackValue.Length, 0) == 1)
                    {
                        int waited = 0;
                        while (_watchState == 19)
                        {
                            waited += queryInterval;
                            Thread.Sleep(queryInterval);
                            if (waited >= Globals.values.waitThreshold)
                                break;
                        }
                        // Timeouts and write failures are logged and leave bootloader idle.
                        // syncDataBackground runs jumpBack afterwards in either case.
                        if (waited >= Globals.values.waitThreshold)
                        {
                            Log.logger.error("[EraseSpecificRecordsSend] Cannot erase specific records");
                            connection.setDataReceiver(BootloadIdleState);
                            _watchState = 7;
                            unsetCommandLock();
                            return;
                        }
                    }
                    else
                    {
                        Log.logger.error("[EraseSpecificRecordsSend] Cannot erase specific records and cannot connect to the device");
                        connection.setDataReceiver(BootloadIdleState);
                        _watchState = 7;
                        unsetCommandLock();
                        return;
                    }
                }
                else
                {
                    Log.logger.error("[EraseSpecificRecordsSend] Should not send this command at this time.");
                    return;
                }
            }
        }  

        /// <summary>
        /// Reads the whole flash, FLASH_MEMORY_SIZE bytes from address 0, in pageSize blocks, and
        /// appends them to OUPUT_FILE through DownloadProcessState, which also moves the progress
        /// bar. Timeouts and write failures are retried up to retryThreshold per block before
        /// ConnectionLostException is thrown. Success leaves state 7 with the lock released.
        /// </summary>
        private void downloadProcess()
        {
            // Read size per block; the final block shrinks to what remains.
            int procSize = Globals.values.pageSize;
            int byteIndex = 0;
            int queryInterval = Globals.values.sleepWhenProcess;
            if (_watchState == 18 && !checkCommandLock())
            {
                UIController.getUIs().msgFormUI.btnBack.Visible = false;
                // Deleted first because DownloadProcessState appends; an existing file would
                // otherwise be extended.
                if (File.Exists(Globals.values.OUPUT_FILE))
                    File.Delete(Globals.values.OUPUT_FILE);
                UIController.getUIs().msgFormUI.syncLab.Text = L10n.getL10nStr("Loading");
                connection.setDataReceiver(DownloadProcessState);
                _watchState = 11;
                connection.BaudRate = 460800;
                // With FLASH_MEMORY_SIZE 10000 and pageSize 4096, the loop reads at 0 and 4096,
                // and the final read below takes 10000 - 8192 = 1808 bytes.
                for (byteIndex = 0; byteIndex < Globals.values.FLASH_MEMORY_SIZE - procSize; byteIndex += procSize)
                {
                    procSize = Globals.values.pageSize;
                    // The reply is the 9-byte command echoed, followed by procSize data bytes.
                    _ackSize = procSize + 9;
                    _ackValue = new byte[9];
                    _ackValue[0] = (byte)Globals.GlobalValue.Cmd.BOOT_ROM_READ_CMD;
                    Buffer.BlockCopy(BitConverter.GetBytes(byteIndex), 0, _ackValue, 1, 4);
                    Buffer.BlockCopy(BitConverter.GetBytes(procSize), 0, _ackValue, 5, 4);
                    int retry = 0;
                    while (retry < Globals.values.retryThreshold)
                    {
                        _receiveBuff = new byte[0];
                        setCommandLock();
                        if (connection.writeData(_ackValue, 0, _ackValue.Length, 0) == 1)
                        {
                            int waited = 0;
                            while (checkCommandLock())
                            {
                                waited += queryInterval;
                                Thread.Sleep(queryInterval);
                                if (waited >= Globals.values.waitThreshold)
                                    break;
                            }
                            if (waited < Globals.values.waitThreshold)
                                break;

                            retry++;
                            Log.logger.info("[DownloadProcessSend] Download process retried due to timeout. (Retry time: " + retry + " )");
                            if (retry >= Globals.values.retryThreshold)
                            {
                                Log.logger.error("[DownloadProcessSend] Cannot continue download progress.");
                                UIController.getUIs().msgFormUI.syncLab.Text = L10n.getL10nStr("DownlogRetry");
                                UIController.getUIs().msgFormUI.showBackBtn();
                                throw new ConnectionLostException();
                            }
                            Thread.Sleep(Globals.values.sleepWhenRetry);
                        }
                        else
                        {
                            retry++;
                            Log.logger.info("[DownloadProcessSend] Download process retried due to connection less. (Retry time: " + retry + " )");
                            if (retry >= Globals.values.retryThreshold)
                            {
                                Log.logger.error("[DownloadProcessSend] Cannot continue download progress and connect to the device.");
                                UIController.getUIs().msgFormUI.syncLab.Text = L10n.getL10nStr("DownlogRetry");
                                UIController.getUIs().unsetDeviceName(_PortName);
                                UIController.getUIs().msgFormUI.showBackBtn();
                                throw new ConnectionLostException();
                            }
                            Thread.Sleep(Globals.values.sleepWhenRetry);
                        }
                    }
                }
                // The loop ends only when this holds, so the final block is read here.
                if (byteIndex >= Globals.values.FLASH_MEMORY_SIZE - procSize)
                {
                    procSize = Globals.values.FLASH_MEMORY_SIZE - byteIndex;
                    _ackSize = procSize + 9;
                    _ackValue = new byte[9];
                    _ackValue[0] = (byte)Globals.GlobalValue.Cmd.BOOT_ROM_READ_CMD;
                    Buffer.BlockCopy(BitConverter.GetBytes(byteIndex), 0, _ackValue, 1, 4);
                    Buffer.BlockCopy(BitConverter.GetBytes(procSize), 0, _ackValue, 5, 4);
                    int retry = 0;
                    while (retry < Globals.values.retryThreshold)
                    {
                        _receiveBuff = new byte[0];
                        setCommandLock();
                        if (connection.writeData(_ackValue, 0, _ackValue.Length, 0) == 1)
                        {
                            int waited = 0;
                            while (checkCommandLock())
                            {
                                waited += queryInterval;
                                Thread.Sleep(queryInterval);
                                if (waited >= Globals.values.waitThreshold)
                                    break;
                            }
                            if (waited < Globals.values.waitThreshold)
                                break;

                            retry++;
                            Log.logger.info("[DownloadProcessSend] Download process retried due to timeout. (Retry time: " + retry + " )");
                            if (retry >= Globals.values.retryThreshold)
                            {
                                Log.logger.error("[DownloadProcessSend] Cannot continue download progress.");
                                UIController.getUIs().msgFormUI.syncLab.Text = L10n.getL10nStr("DownlogRetry");
                                UIController.getUIs().msgFormUI.showBackBtn();
                                throw new ConnectionLostException();
                            }
                            Thread.Sleep(Globals.values.sleepWhenRetry);
                        }
                        else
                        {
                            retry++;
                            Log.logger.info("[DownloadProcessSend] Download process retried due to connection less. (Retry time: " + retry + " )");
                            if (retry >= Globals.values.retryThreshold)
                            {
                                Log.logger.error("[DownloadProcessSend] Cannot continue download progress and connect to the device.");
                                UIController.getUIs().msgFormUI.syncLab.Text = L10n.getL10nStr("DownlogRetry");
                                UIController.getUIs().unsetDeviceName(_PortName);
                                UIController.getUIs().msgFormUI.showBackBtn();
                                throw new ConnectionLostException();
                            }
                            Thread.Sleep(Globals.values.sleepWhenRetry);
                        }
                    }
                }
                connection.setDataReceiver(BootloadIdleState);
                _watchState = 7;
                connection.BaudRate = 460800;
                Log.logger.trace("[DownloadProcessSend] Download from devices successfully.");
                unsetCommandLock();
            }
            else
            {
                Log.logger.error("[DownloadProcessSend] Should not send this command at this time.");
            }

        }
        /// <summary>
        /// Writes the firmware image in UPGRADE_FILE (or in UPGRADE_FILE_DEV when DEV is set and
        /// that file exists) to the watch in bootloader mode. The file starts with a 4-byte block
        /// count; a table of block lengths begins at offset 4, and a table of block file offsets
        /// begins at headerPageSize + 4. The first 4 bytes of each block give its target address.
        /// Pieces of writeProcSize bytes are accepted by UpgradeProcessState when echoed, and
        /// success leaves state 7; a missing file or any failure ends in ConnectionLostException.
        /// </summary>
        private void upgradeProcess()
        {
            int queryInterval = Globals.values.sleepWhenProcess;         
            if (_watchState == 18 && !checkCommandLock())
            {
                try
                {
                    // With neither file present, the else branch reports it in the status window
                    // and throws.
                    if (File.Exists(Globals.values.UPGRADE_FILE) || (Globals.values.DEV && File.Exists(Globals.values.UPGRADE_FILE_DEV)))
                    {
                        byte[] bin = File.ReadAllBytes((Globals.values.DEV && File.Exists(Globals.values.UPGRADE_FILE_DEV))?Globals.values.UPGRADE_FILE_DEV:Globals.values.UPGRADE_FILE);
                        byte[] buff = new byte[4];

                        Buffer.BlockCopy(bin, 0, buff, 0, 4);
                        // Number of blocks read from the first 4 bytes; with 0, both passes below
                        // are skipped.
                        int blockSize = BitConverter.ToInt32(buff, 0);
                        // counter totals the bytes to send, for the progress bar. fPtr and length
                        // mark a block's start and end offsets in the file.
                        int fPtr = 0, length = 0, writeProcSize = Globals.values.writeProcSize, counter = 0;
                        
                        connection.setDataReceiver(UpgradeProcessState);
                        _watchState = 12;
                        connection.BaudRate = 460800;

                        // The first pass sums the bytes that will be sent. A block at address 0
                        // loses 0x10 + 0x80 bytes and one at 0x40000 or 0x8000000 loses 0x10, so a
                        // 0x1000-byte block at address 0 contributes 0xF70.
                        for (int i = 0; i < blockSize; i++)
                        {   // Compute total length
                            // Block file offset from the second table. The 4 bytes found there are
                            // the block's target address.
                            Buffer.BlockCopy(bin, Globals.values.headerPageSize + 4 + i * 4, buff, 0, 4);
                            int blockPtr = BitConverter.ToInt32(buff, 0);
                            Buffer.BlockCopy(bin, blockPtr, buff, 0, 4);
                            UInt32 blockAddress = BitConverter.ToUInt32(buff, 0);
                            if (blockAddress == 0x00)
                                counter = counter - 0x10 - 0x80;
                            else if (blockAddress == 0x40000 || blockAddress == 0x8000000)
                                counter = counter - 0x10;
                            // Block length from the first table.
                            Buffer.BlockCopy(bin, 4 + i * 4, buff, 0, 4);
                            counter = counter + BitConverter.ToInt32(buff, 0);
                        }
                        UIController.getUIs().msgFormUI.progressBar1.Maximum = counter;
                        UIController.getUIs().msgFormUI.progressBar1.Value = 0;
                        for (int i = 0; i < blockSize; i++)
                        {
                            Buffer.BlockCopy(bin, Globals.values.headerPageSize + 4 + i * 4, buff, 0, 4);
                            fPtr = BitConverter.ToInt32(buff, 0);
                            Buffer.BlockCopy(bin, 4 + i * 4, buff, 0, 4);
                            // length is an end offset in the file, not a size: block start plus
                            // block length.
                            length = fPtr + BitConverter.ToInt32(buff, 0);
                            Buffer.BlockCopy(bin, fPtr, buff, 0, 4);
                            UInt32 address = BitConverter.ToUInt32(buff, 0);
                            int dataPtr = fPtr;
                            // For these three addresses, the first 0x10 bytes of the block are
                            // skipped and, at address 0, the end moves back by 0x80 more. For a
                            // block of length L that sends L - 0x90 bytes at address 0 and L -
                            // 0x10 at the other two, which matches the first pass.
                            if (address == 0x8000000 || address == 0x40000 || address == 0x00)
                            {
                                dataPtr = dataPtr + 0x10;
                                length += 0x10;
                                if(address == 0x00)
                                    length -= 0x10 + 0x80;
                                else
                                    length -= 0x10;
                            }
                            // Reset for each block, because the previous block's final piece
                            // changed it.
                            writeProcSize = Globals.values.writeProcSize;
                            int j = 0;
                            // For 600 bytes and writeProcSize 256, this loop sends two full pieces
                            // and the final piece below carries 88.
                            for (j = dataPtr; j < length - writeProcSize; j += writeProcSize)
                            {
                                writeProcSize = Globals.values.writeProcSize;
                                // The reply must echo the whole packet, so its length equals the
                                // packet's length.
                                _ackSize = writeProcSize + 9;
                                _ackValue = new byte[_ackSize];
                                _ackValue[0] = (byte)Globals.GlobalValue.Cmd.BOOT_ROM_WRITE_CMD;
                                // The target address advances with the file offset, so the piece
                                // at dataPtr + 256 goes to address + 256.
                                Buffer.BlockCopy(BitConverter.GetBytes(address+(j-dataPtr)), 0, _ackValue, 1, 4);
                                Buffer.BlockCopy(BitConverter.GetBytes(writeProcSize), 0, _ackValue, 5, 4);
                                Buffer.BlockCopy(bin, j, _ackValue, 9, writeProcSize);
                                int retry = 0;
                                while (retry < Globals.values.retryThreshold)
                                {
                                    _receiveBuff = new byte[0];
                                    setCommandLock();
                                    if (connection.writeData(_ackValue, 0, _ackValue.Length, 0) == 1)
                                    {
                                        int waited = 0;
                                        while (checkCommandLock())
                                        {
                                            waited += queryInterval;
                                            Thread.Sleep(queryInterval);
                                            if (waited >= Globals.values.waitThreshold)
                                                break;
                                        }
                                        if (waited < Globals.values.waitThreshold)
                                            break;

                                        retry++;
                                        Log.logger.info("[UpgradeProcessSend] Upgrade process retried due to timeout. (Retry time: " + retry + " )");
                                        if (retry >= Globals.values.retryThreshold)
                                        {
                                            Log.logger.error("[UpgradeProcessSend] Cannot continue upgrade process.");
                                            throw new ConnectionLostException();
                                        }

                                        Thread.Sleep(Globals.values.sleepWhenRetry);
                                    }
                                    else
                                    {
                                        retry++;
                                        Log.logger.info("[UpgradeProcessSend] Upgrade process retried due to connection less. (Retry time: " + retry + " )");
                                        if (retry >= Globals.values.retryThreshold)
                                        {
                                            Log.logger.error("[UpgradeProcessSend] Cannot continue upgrade process and connect to the device.");
                                            throw new ConnectionLostException();
                                        }
                                        Thread.Sleep(Globals.values.sleepWhenRetry);
                                    }
                                }
                            }
                            // The loop ends only when this holds, so the last piece is sent here.
                            if (j >= length - writeProcSize)
                            {
                                writeProcSize = length-j;
                                _ackSize = writeProcSize + 9;
                                _ackValue = new byte[_ackSize];
                                _ackValue[0] = (byte)Globals.GlobalValue.Cmd.BOOT_ROM_WRITE_CMD;
                                Buffer.BlockCopy(BitConverter.GetBytes(address+(j-dataPtr)), 0, _ackValue, 1, 4);
                                Buffer.BlockCopy(BitConverter.GetBytes(writeProcSize), 0, _ackValue, 5, 4);
                                Buffer.BlockCopy(bin, j, _ackValue, 9, writeProcSize);
                                int retry = 0;
                                while (retry < Globals.values.retryThreshold)
                                {
                                    _receiveBuff = new byte[0];
                                    setCommandLock();
                                    if (connection.writeData(_ackValue, 0, _ackValue.Length, 0) == 1)
                                    {
                                        int waited = 0;
                                        while (checkCommandLock())
                                        {
                                            waited += queryInterval;
                                            Thread.Sleep(queryInterval);
                                            if (waited >= Globals.values.waitThreshold)
                                                break;
                                        }
                                        if (waited < Globals.values.waitThreshold)
                                            break;

                                        retry++;
                                        Log.logger.info("[UpgradeProcessSend] Upgrade process retried due to timeout. (Retry time: " + retry + " )");
                                        if (retry >= Globals.values.retryThreshold)
                                        {
                                            Log.logger.error("[UpgradeProcessSend] Cannot continue upgrade process.");
                                            throw new ConnectionLostException();
                                        }
                                        Thread.Sleep(Globals.values.sleepWhenRetry);
                                    }
                                    else
                                    {
                                        retry++;
                                        Log.logger.info("[UpgradeProcessSend] Upgrade process retried due to connection less. (Retry time: " + retry + " )");
                                        if (retry >= Globals.values.retryThreshold)
                                        {
                                            Log.logger.error("[UpgradeProcessSend] Cannot continue upgrade process and connect to the device.");
                                            throw new ConnectionLostException();
                                        }
                                        Thread.Sleep(Globals.values.sleepWhenRetry);
                                    }
                                }
                            }
                        }
                        connection.setDataReceiver(BootloadIdleState);
                        _watchState = 7;
                        connection.BaudRate = 460800;
                        Log.logger.trace("[UpgradeProcessSend] Upgrade firmware successfully.");
                        unsetCommandLock();
                        return;
                    }else{
                        UIController.getUIs().msgFormUI.syncLab.Text = L10n.getL10nStr("CantFindAnyFw");
                        UIController.getUIs().msgFormUI.btnBack.Visible = true;
                        UIController.getUIs().msgFormUI.progressBar1.Visible = false;
                        throw new ConnectionLostException();
                    }
                }
                catch (ConnectionLostException)
                {
                    // Passed on without the logging that the general handler below adds.
                    throw new ConnectionLostException();
                }
                catch (Exception ex)
                {
                    // A firmware file that cannot be read or is shorter than its header says fails
                    // the upgrade like a lost watch, so it is not reported as done.
                    Log.logger.error("[UpgradeProcessSend] " + ex.Message);
                    throw new ConnectionLostException();
                }
            }
        }

        /// <summary>
        /// Error callback given to SerialPortHandler. It has no body, so errors reported through it
        /// change no state.
        /// </summary>
        public void ErrorReceiver()
        {

        }
        /// <summary>
        /// Receiver for text idle. Data that arrives with no command pending is dropped without
        /// touching _receiveBuff.
        /// </summary>
        public void IdleState(byte[] data, bool error)
        {
            return;
        }
        /// <summary>
        /// Receiver for bootloader idle, and the one rejected replies switch to. It drops data, so
        /// a sender still polling on the lock runs to its timeout.
        /// </summary>
        public void BootloadIdleState(byte[] data, bool error)
        {
            return;
        }
        /// <summary>
        /// Installed after a step completes. It drops data until the next step installs its own
        /// receiver.
        /// </summary>
        public void InstallDldaOKState(byte[] data, bool error)
        {
            return;
        }
        public void CheckDldaOKState(byte[] data, bool error)
        {
            return;
        }
        public void InitialDldaOKState(byte[] data, bool error)
        {
            return;
        }
        public void DryRunOKState(byte[] data, bool error)
        {
            return;
        }
        public void DownloadOKState(byte[] data, bool error)
        {
            return;
        }

        /// <summary>
        /// Collects the text version reply until the buffer ends in CR LF, then parses it. From the
        /// "PTSI510" tag onward the comma fields give the timezone (field 2), the version (field 3)
        /// and the series (field 6, cut at '*'). For example, "PTSI510,a,-8,1.00.18,b,c,XYZ*4F\r\n"
        /// yields "-8", "1.00.18" and "XYZ", while four to six fields give the version and timezone
        /// with series "unknown". Replies that cannot be parsed are logged and leave state 2, so
        /// queryDevInfo times out.
        /// </summary>
        public void VersionState(byte[] data, bool error)
        {
            if (!error)
            {
                _receiveBuff = concatBuffer(_receiveBuff, data);
                // Length > 1 guards the two index reads. The reply is complete when its last two
                // bytes are CR and LF.
                if (_receiveBuff != null && _receiveBuff.Length > 1 &&
                _receiveBuff[_receiveBuff.Length - 2] == 0x0D && _receiveBuff[_receiveBuff.Length - 1] == 0x0A)
                {
                    string res = Encoding.Default.GetString(_receiveBuff);
                    // Replies of 10 characters or fewer are rejected. The buffer is not cleared,
                    // so later chunks add to it.
                    if (res.Length > 10)
                    {
                        int subFrom = res.IndexOf("PTSI510");
                        if(subFrom >= 0){
                            res = res.Substring(subFrom, res.Length - subFrom);
                            string[] resArray = res.Split(',');
                            if (resArray.Length > 6)
                            {
                                _watchVersion = resArray[3];
                                _watchTimezone = resArray[2];
                                _watchSeries = resArray[6];

                                int endIndex = _watchSeries.IndexOf("*");
                                // Without a '*', the series keeps the rest of the reply, including
                                // its CR LF; a '*' at position 0 leaves the series empty.
                                if (endIndex > 0)
                                {
                                    _watchSeries = _watchSeries.Substring(0, endIndex);
                                }
                                else if (endIndex == 0)
                                {
                                    _watchSeries = "";
                                }
                                // Only a series containing the first marker gets that type; both
                                // other branches assign the same type string.
                                if (_watchSeries.IndexOf("R120") > -1)
                                    _watchType = "R120";
                                else if (_watchSeries.IndexOf("W770") > -1)
                                    _watchType = "GW770";
                                else
                                    _watchType = "GW770";
                                // Success path: the main form shows type and version, then text
                                // idle is restored and the lock released, which ends
                                // queryDevInfo's wait.
                                UIController.getUIs().mainFormUI.setDeviceInfo(_watchType, _watchVersion);
                                _receiveBuff = new byte[0];
                                connection.BaudRate = 9600;
                                connection.setDataReceiver(IdleState);
                                _watchState = 1;
                                unsetCommandLock();
                            }
                            else if (resArray.Length > 3)
                            {
                                _watchType = "GW770";
                                _watchSeries = "unknown";
                                _watchVersion = resArray[3];
                                _watchTimezone = resArray[2];

                                UIController.getUIs().mainFormUI.setDeviceInfo(_watchType, _watchVersion);
                                _receiveBuff = new byte[0];
                                connection.BaudRate = 9600;
                                connection.setDataReceiver(IdleState);
                                _watchState = 1;
                                unsetCommandLock();
                            }
                            else
                            {
                                Log.logger.error("[Version] Cannot get the watch type since wrong type.");
                                return;
                            }
                        }else{
                            Log.logger.error("[Version] Cannot get the watch type since unfound PTSI510.");
                            return;
                        }
                    }
                    else
                    {
                        Log.logger.error("[Version] Cannot get the watch type since the wrong length.");
                        return;
                    }
                }
                else
                {
                    // Incomplete reply: this receiver and state 2 stay, so the sender keeps
                    // waiting.
                    connection.setDataReceiver(VersionState);
                    _watchState = 2;
                }
            }
        }

        /// <summary>
        /// Collects the memory reply until CR LF, finds the "PTSI1600,8" tag and parses field 2 as
        /// an integer: "PTSI1600,8,42,x*..." gives 42, which goes to _memoryStatus and the main
        /// form. Parse failures and malformed replies are logged and leave state 3, so
        /// queryMemoryInfo times out.
        /// </summary>
        public void MemoryState(byte[] data, bool error)
        {
            if (!error)
            {
                _receiveBuff = concatBuffer(_receiveBuff, data);
                if (_receiveBuff != null && _receiveBuff.Length > 1 &&
                _receiveBuff[_receiveBuff.Length - 2] == 0x0D && _receiveBuff[_receiveBuff.Length - 1] == 0x0A)
                {
                    string res = Encoding.Default.GetString(_receiveBuff);
                    if (res.Length > 10)
                    {
                        int subFrom = res.IndexOf("PTSI1600,8");
                        if(subFrom >= 0){
                            res = res.Substring(subFrom, res.Length - subFrom);
                            string[] resArray = res.Split(',');
                            if (resArray.Length > 3)
                            {
                                try
                                {
                                    _memoryStatus = int.Parse(resArray[2]);
                                    UIController.getUIs().mainFormUI.SetMemoryProgress(_memoryStatus);
                                    _receiveBuff = new byte[0];
                                    connection.BaudRate = 9600;
                                    connection.setDataReceiver(IdleState);
                                    _watchState = 1;
                                    unsetCommandLock();
                                }
                                catch (Exception e)
                                {
                                    Log.logger.error("[Memory] Error message: " + e.Message);
                                }
                            }
                            else
                            {
                                Log.logger.error("[Memory] Cannot get the memory information since losing data in the response.");
                                return;
                            }
                        }else{
                            Log.logger.error("[Memory] Cannot get the memory information since unfound PTSI1600,8.");
                            return;
                        }
                    }
                    else
                    {
                        Log.logger.error("[Memory] Cannot get the memory information since wrong length.");
                        return;
                    }
                }
                else
                {
                    connection.setDataReceiver(MemoryState);
                    _watchState = 3;
                }
            }
        }

        /// <summary>
        /// Completes the erase on any reply that ends in CR LF, without reading its content, and
        /// returns to text idle with the lock released.
        /// </summary>
        public void EraseState(byte[] data, bool error)
        {
            if (!error)
            {
                _receiveBuff = concatBuffer(_receiveBuff, data);
                if (_receiveBuff != null && _receiveBuff.Length > 1 &&
                _receiveBuff[_receiveBuff.Length - 2] == 0x0D && _receiveBuff[_receiveBuff.Length - 1] == 0x0A)
                {
                    _receiveBuff = new byte[0];
                    connection.BaudRate = 9600;
                    connection.setDataReceiver(IdleState);
                    _watchState = 1;
                    unsetCommandLock();
                    Log.logger.trace("[EraseState] Delete all records successfully.");
                    return;
                }
                else
                {
                    connection.setDataReceiver(EraseState);
                    _watchState = 13;
                }
            }
        }

        /// <summary>
        /// Receiver for checkBootloader's handshake. Exactly four bytes equal to the fixed ack put
        /// the watch in bootloader idle at 460800 baud and release the lock. Four other bytes, or
        /// more than four, fall back to text idle at 9600 without releasing the lock, and fewer
        /// than four keep waiting in state 4.
        /// </summary>
        public void SyncTimeState(byte[] data, bool error)
        {
            int ackSize = 4;
            byte[] ackValue = { 0x5f, 0xf5, 0xaf, 0xfa };
            if (!error)
            {
                _receiveBuff = concatBuffer(_receiveBuff, data);
                if (_receiveBuff != null && _receiveBuff.Length == ackSize)
                {
                    if (_receiveBuff != null && _receiveBuff.SequenceEqual(ackValue))
                    {
                        _receiveBuff = new byte[0];
                        connection.BaudRate = 460800;
                        connection.setDataReceiver(BootloadIdleState);
                        _watchState = 7;
                        unsetCommandLock();
                        return;
                    }
                    else
                    {
                        Log.logger.error("[SyncTime] Data in the response is not equal to the ackValue.");
                        _receiveBuff = new byte[0];
                        connection.BaudRate = 9600;
                        connection.setDataReceiver(IdleState);
                        _watchState = 1;
                        return;
                    }
                }
                else if (_receiveBuff != null && _receiveBuff.Length < ackSize)
                {
                    connection.setDataReceiver(SyncTimeState);
                    _watchState = 4;
                    return;
                }
                else
                {
                    Log.logger.error("[SyncTime] Received data length(" + _receiveBuff.Length + ") > ackSize(" + ackSize + ") . Content:" + _receiveBuff);
                    _receiveBuff = new byte[0];
                    connection.BaudRate = 9600;
                    connection.setDataReceiver(IdleState);
                    _watchState = 1;
                }
            }
        }

        /// <summary>
        /// Accepts the jump when the watch echoes the 9-byte jump command exactly: text idle at
        /// 9600 baud, with the lock released. Other 9-byte or longer replies return to bootloader
        /// idle at 460800 without releasing the lock, and shorter ones keep waiting in state 5.
        /// </summary>
        public void JumpBackState(byte[] data, bool error)
        {
            int ackSize = 9;
            byte[] ackValue = { 0xA8, 00, 20, 00, 8, 0x01, 0, 0, 00 };
            if (!error)
            {
                _receiveBuff = concatBuffer(_receiveBuff, data);
                if (_receiveBuff != null && _receiveBuff.Length == ackSize)
                {
                    if (_receiveBuff != null && _receiveBuff.SequenceEqual(ackValue))
                    {
                        _receiveBuff = new byte[0];
                        connection.BaudRate = 9600;
                        connection.setDataReceiver(IdleState);
                        _watchState = 1;
                        unsetCommandLock();
                        return;
                    }
                    else
                    {
                        Log.logger.error("[JumpBack] Data in the response is not equal to the ackValue.");
                        _receiveBuff = new byte[0];
                        connection.BaudRate = 460800;
                        connection.setDataReceiver(BootloadIdleState);
                        _watchState = 7;
                        return;
                    }
                }
                else if (_receiveBuff != null && _receiveBuff.Length < ackSize)
                {
                    connection.setDataReceiver(JumpBackState);
                    _watchState = 5;
                    return;
                }
                else
                {
                    Log.logger.error("[JumpBack] Received data length(" + _receiveBuff.Length + ") > ackSize(" + ackSize + ") . Content:" + _receiveBuff);
                    _receiveBuff = new byte[0];
                    connection.BaudRate = 460800;
                    connection.setDataReceiver(BootloadIdleState);
                    _watchState = 7;
                }
            }
        }

        /// <summary>
        /// Accepts a helper-image packet when the reply, _ackSize bytes long, equals the whole
        /// packet in _ackValue. State 6 and this receiver stay for the next packet, and releasing
        /// the lock ends the sender's poll. A mismatch or an overlong reply drops to bootloader
        /// idle with the lock held, which the sender sees as a timeout.
        /// </summary>
        public void InstallDldaState(byte[] data, bool error)
        {
            int ackSize = _ackSize;
            if (!error)
            {
                _receiveBuff = concatBuffer(_receiveBuff, data);
                if (_receiveBuff != null && _receiveBuff.Length == ackSize)
                {
                    if (_receiveBuff != null && _receiveBuff.SequenceEqual(_ackValue))
                    {
                        _receiveBuff = new byte[0];
                        connection.BaudRate = 460800;
                        connection.setDataReceiver(InstallDldaState);
                        _watchState = 6;
                        unsetCommandLock();
                        return;
                    }
                    else
                    {
                        Log.logger.error("[InstallDlda] Data in the response is not equal to the ackValue.");
                        _receiveBuff = new byte[0];
                        connection.BaudRate = 460800;
                        connection.setDataReceiver(BootloadIdleState);
                        _watchState = 7;
                        return;
                    }
                }
                else if (_receiveBuff != null && _receiveBuff.Length < ackSize)
                {
                    connection.setDataReceiver(InstallDldaState);
                    _watchState = 6;
                    return;
                }
                else
                {
                    Log.logger.error("[InstallDlda] Received data length(" + _receiveBuff.Length + ") > ackSize(" + ackSize + ") . Content:" + _receiveBuff);
                    _receiveBuff = new byte[0];
                    connection.BaudRate = 460800;
                    connection.setDataReceiver(BootloadIdleState);
                    _watchState = 7;
                }
            }
        }

        /// <summary>
        /// Compares the 9-byte reply with a fixed value. A match sets state 15, which InitialDlda
        /// requires, and releases the lock; other outcomes follow the pattern of the other binary
        /// receivers.
        /// </summary>
        public void CheckDldaState(byte[] data, bool error)
        {
            int ackSize = 9;
            byte[] ackValue = {0xA4, 00, 00, 00, 0x20, 0x8C, 0x9E, 0x0A, 0x00};
            if (!error)
            {
                _receiveBuff = concatBuffer(_receiveBuff, data);
                if (_receiveBuff != null && _receiveBuff.Length == ackSize)
                {
                    if (_receiveBuff != null && _receiveBuff.SequenceEqual(ackValue))
                    {
                        _receiveBuff = new byte[0];
                        connection.BaudRate = 460800;
                        connection.setDataReceiver(CheckDldaOKState);
                        _watchState = 15;
                        unsetCommandLock();
                        return;
                    }
                    else
                    {
                        Log.logger.error("[CheckDlda] Data in the response is not equal to the ackValue.");
                        _receiveBuff = new byte[0];
                        connection.BaudRate = 460800;
                        connection.setDataReceiver(BootloadIdleState);
                        _watchState = 7;
                        return;
                    }
                }
                else if (_receiveBuff != null && _receiveBuff.Length < ackSize)
                {
                    connection.setDataReceiver(CheckDldaState);
                    _watchState = 14;
                    return;
                }
                else
                {
                    Log.logger.error("[CheckDlda] Received data length(" + _receiveBuff.Length + ") > ackSize(" + ackSize + ") . Content:" + _receiveBuff);
                    _receiveBuff = new byte[0];
                    connection.BaudRate = 460800;
                    connection.setDataReceiver(BootloadIdleState);
                    _watchState = 7;
                }
            }
        }

        /// <summary>
        /// Splits a read reply into its 9-byte header, which must equal the read command in
        /// _ackValue, and its data. A match sums the data into _dryRunSum, moves to state 17 with
        /// DryRunCheckState installed, and releases the lock.
        /// </summary>
        public void DryRunState(byte[] data, bool error)
        {
            int ackSize = _ackSize;
            if (!error)
            {
                _receiveBuff = concatBuffer(_receiveBuff, data);
                if (_receiveBuff != null && _receiveBuff.Length == ackSize)
                {
                    byte[] bytesRec = new byte[9];
                    byte[] dataRec = new byte[ackSize-9];
                    Buffer.BlockCopy(_receiveBuff, 0, bytesRec, 0, 9);
                    Buffer.BlockCopy(_receiveBuff, 9, dataRec, 0, ackSize-9);

                    if (bytesRec.SequenceEqual(_ackValue))
                    {
                        _dryRunSum = 0;
                        for(int i=0;i<dataRec.Length;i++)
                        {
                            // UInt32 sum of bytes; 256 bytes of 0xFF give 65280.
                            _dryRunSum = _dryRunSum + dataRec[i];
                        }
                        _receiveBuff = new byte[0];
                        connection.BaudRate = 460800;
                        connection.setDataReceiver(DryRunCheckState);
                        _watchState = 17;
                        unsetCommandLock();
                        return;
                    }
                    else
                    {
                        Log.logger.error("[DryRun] Data in the response is not equal to the ackValue.");
                        _receiveBuff = new byte[0];
                        connection.BaudRate = 460800;
                        connection.setDataReceiver(BootloadIdleState);
                        _watchState = 7;
                        return;
                    }
                }
                else if (_receiveBuff != null && _receiveBuff.Length < ackSize)
                {
                    connection.setDataReceiver(DryRunState);
                    _watchState = 16;
                    return;
                }
                else
                {
                    Log.logger.error("[DryRun] Received data length(" + _receiveBuff.Length + ") > ackSize(" + ackSize + ") . Content:" + _receiveBuff);
                    _receiveBuff = new byte[0];
                    connection.BaudRate = 460800;
                    connection.setDataReceiver(BootloadIdleState);
                    _watchState = 7;
                }
            }
        }

        /// <summary>
        /// Takes a 9-byte reply whose first 5 bytes must equal the 5 bytes kept in _ackValue. The
        /// last 4 are read with BitConverter into _dryRunChecksum, and success moves to state 16
        /// and releases the lock.
        /// </summary>
        public void DryRunCheckState(byte[] data, bool error)
        {
            int ackSize = 9;
            if (!error)
            {
                _receiveBuff = concatBuffer(_receiveBuff, data);
                if (_receiveBuff != null && _receiveBuff.Length == ackSize)
                {
                    byte[] bytesRec = new byte[5];
                    byte[] crcRec = new byte[4];
                    Buffer.BlockCopy(_receiveBuff, 0, bytesRec, 0, 5);
                    Buffer.BlockCopy(_receiveBuff, 5, crcRec, 0, 4);
                    if (bytesRec != null && bytesRec.SequenceEqual(_ackValue))
                    {
                        _dryRunChecksum = BitConverter.ToUInt32(crcRec, 0);
                        _receiveBuff = new byte[0];
                        connection.BaudRate = 460800;
                        connection.setDataReceiver(DryRunState);
                        _watchState = 16;
                        unsetCommandLock();
                        return;
                    }
                    else
                    {
                        Log.logger.error("[DryRunCheck] Data in the response is not equal to the ackValue.");
                        _receiveBuff = new byte[0];
                        connection.BaudRate = 460800;
                        connection.setDataReceiver(BootloadIdleState);
                        _watchState = 7;
                        return;
                    }
                }
                else if (_receiveBuff != null && _receiveBuff.Length < ackSize)
                {
                    connection.setDataReceiver(DryRunCheckState);
                    _watchState = 17;
                    return;
                }
                else
                {
                    Log.logger.error("[DryRunCheck] Received data length(" + _receiveBuff.Length + ") > ackSize(" + ackSize + ") . Content:" + _receiveBuff);
                    _receiveBuff = new byte[0];
                    connection.BaudRate = 460800;
                    connection.setDataReceiver(BootloadIdleState);
                    _watchState = 7;
                }
            }
        }

        /// <summary>
        /// Accepts the initialise command echoed byte for byte: state 10 with InitialDldaOKState
        /// installed and the lock released. CheckDryRun requires state 10.
        /// </summary>
        public void InitialDldaState(byte[] data, bool error)
        {
            int ackSize = 9;
            byte[] ackValue = { 0xA8, 00, 00, 00, 0x20, 0x01, 0, 0, 00 };
            if (!error)
            {
                _receiveBuff = concatBuffer(_receiveBuff, data);
                if (_receiveBuff != null && _receiveBuff.Length == ackSize)
                {
                    if (_receiveBuff != null && _receiveBuff.SequenceEqual(ackValue))
                    {
                        _receiveBuff = new byte[0];
                        connection.BaudRate = 460800;
                        connection.setDataReceiver(InitialDldaOKState);
                        _watchState = 10;
                        unsetCommandLock();
                        return;
                    }
                    else
                    {
                        Log.logger.error("InitialDlda] Data in the response is not equal to the ackValue.");
                        _receiveBuff = new byte[0];
                        connection.BaudRate = 460800;
                        connection.setDataReceiver(BootloadIdleState);
                        _watchState = 7;
                        return;
                    }
                }
                else if (_receiveBuff != null && _receiveBuff.Length < ackSize)
                {
                    connection.setDataReceiver(InitialDldaState);
                    _watchState = 9;
                    return;
                }
                else
                {
                    Log.logger.error("[InitialDlda] Received data length(" + _receiveBuff.Length + ") > ackSize(" + ackSize + ") . Content:" + _receiveBuff);
                    _receiveBuff = new byte[0];
                    connection.BaudRate = 460800;
                    connection.setDataReceiver(BootloadIdleState);
                    _watchState = 7;
                }
            }
        }
        /// <summary>
        /// Handles a flash read reply of _ackSize bytes. The first 9 bytes must equal the read
        /// command in _ackValue, and the rest is appended to OUPUT_FILE before the progress bar and
        /// label are updated. A mismatch or an overlong reply drops to bootloader idle with the
        /// lock held.
        /// </summary>
        public void DownloadProcessState(byte[] data, bool error){
            int ackSize = _ackSize;
            if (!error)
            {
                _receiveBuff = concatBuffer(_receiveBuff, data);
                if (_receiveBuff != null && _receiveBuff.Length == ackSize)
                {
                    byte[] bytesRec = new byte[9];
                    byte[] dataRec = new byte[ackSize-9];
                    Buffer.BlockCopy(_receiveBuff, 0, bytesRec, 0, 9);
                    Buffer.BlockCopy(_receiveBuff, 9, dataRec, 0, ackSize-9);
                    if (bytesRec.SequenceEqual(_ackValue))
                    {
                        // Appended before the lock is released, so the sender's next read starts
                        // after this block is written to the file.
                        Globals.functions.AppendAllBytes(Globals.values.OUPUT_FILE, dataRec);
                        // The status window is changed on its own thread (see UpgradeProcessState).
                        UIController.getUIs().msgFormUI.Invoke(new Action(() =>
                        {
                            // The bar advances by the data length. Percent is (Value - Minimum) /
                            // (Maximum - Minimum) * 100, truncated, so Value 1024 with Maximum
                            // 4096 and Minimum 0 gives 25. At 100, the label shows the total in
                            // KiB, for example 4096 / 1024 = 4.
                            UIController.getUIs().msgFormUI.progressBar1.Value += ackSize-9;
                            int percent = (int)(((double)(UIController.getUIs().msgFormUI.progressBar1.Value - UIController.getUIs().msgFormUI.progressBar1.Minimum) / (double)(UIController.getUIs().msgFormUI.progressBar1.Maximum - UIController.getUIs().msgFormUI.progressBar1.Minimum)) * 100);
                            if (percent == 100)
                                UIController.getUIs().msgFormUI.syncLab.Text = String.Format(L10n.getL10nStr("LoadDone"), ((UIController.getUIs().msgFormUI.progressBar1.Maximum - UIController.getUIs().msgFormUI.progressBar1.Minimum) / 1024));
                            else
                                UIController.getUIs().msgFormUI.syncLab.Text = String.Format(L10n.getL10nStr("LoadPercent"), percent.ToString());
                        }));
                        _receiveBuff = new byte[0];
                        connection.BaudRate = 460800;
                        connection.setDataReceiver(DownloadProcessState);
                        _watchState = 11;
                        unsetCommandLock();
                        return;
                    }
                    else
                    {
                        Log.logger.error("[DownloadProcess] Data in the response is not equal to the ackValue.");
                        _receiveBuff = new byte[0];
                        connection.BaudRate = 460800;
                        connection.setDataReceiver(BootloadIdleState);
                        _watchState = 7;
                        return;
                    }
                }
                else if (_receiveBuff != null && _receiveBuff.Length < ackSize)
                {
                    connection.setDataReceiver(DownloadProcessState);
                    _watchState = 11;
                    return;
                }
                else
                {
                    Log.logger.error("[DownloadProcess] Received data length(" + _receiveBuff.Length + ") > ackSize(" + ackSize + ") . Content:" + _receiveBuff);
                    _receiveBuff = new byte[0];
                    connection.BaudRate = 460800;
                    connection.setDataReceiver(BootloadIdleState);
                    _watchState = 7;
                }
            }
        }

        /// <summary>
        /// Accepts the record-erase packet when the watch echoes it whole, returning to bootloader
        /// idle and releasing the lock. EraseSpecificRecords polls for the state leaving 19; a
        /// mismatch also sets 7, but keeps the lock.
        /// </summary>
        public void EraseSpecificRecordsState(byte[] data, bool error)
        {
            int ackSize = _ackSize;
            if (!error)
            {
                _receiveBuff = concatBuffer(_receiveBuff, data);
                if (_receiveBuff != null && _receiveBuff.Length == ackSize)
                {
                    if (_receiveBuff != null && _receiveBuff.SequenceEqual(_ackValue))
                    {
                        _receiveBuff = new byte[0];
                        connection.BaudRate = 460800;
                        connection.setDataReceiver(BootloadIdleState);
                        _watchState = 7;
                        unsetCommandLock();
                        return;
                    }
                    else
                    {
                        Log.logger.error("[EraseSpecificRecords] Data in the response is not equal to the ackValue.");
                        _receiveBuff = new byte[0];
                        connection.BaudRate = 460800;
                        connection.setDataReceiver(BootloadIdleState);
                        _watchState = 7;
                        return;
                    }
                }
                else if (_receiveBuff != null && _receiveBuff.Length < ackSize)
                {
                    connection.setDataReceiver(EraseSpecificRecordsState);
                    _watchState = 19;
                    return;
                }
                else
                {
                    Log.logger.error("[EraseSpecificRecords] Received data length(" + _receiveBuff.Length + ") > ackSize(" + ackSize + ") . Content:" + _receiveBuff);
                    _receiveBuff = new byte[0];
                    connection.BaudRate = 460800;
                    connection.setDataReceiver(BootloadIdleState);
                    _watchState = 7;
                }
            }
        }  
        
        /// <summary>
        /// Accepts a firmware piece when the reply equals the whole packet in _ackValue. It
        /// advances the progress bar by the piece's data length on the window's thread, then
        /// releases the lock while staying in state 12 for the next piece.
        /// </summary>
        public void UpgradeProcessState(byte[] data, bool error)
        {
            int ackSize = _ackSize;
            if (!error)
            {
                _receiveBuff = concatBuffer(_receiveBuff, data);
                if (_receiveBuff != null && _receiveBuff.Length == ackSize)
                {
                    if (_receiveBuff != null && _receiveBuff.SequenceEqual(_ackValue))
                    {
                        // The bar and the text change on the window's own thread. Under Mono a
                        // change from this reader thread can meet the window's paint of that
                        // control: the paint fails (a GDI+ error), Mono closes every form on it,
                        // and the next message that the window owns cannot be shown.
                        UIController.getUIs().msgFormUI.Invoke(new Action(() =>
                        {
                            UIController.getUIs().msgFormUI.progressBar1.Value += ackSize-9;
                            // The maximum was set by upgradeProcess's first pass to the total
                            // bytes sent, so the last accepted piece brings the percent to 100 and
                            // shows the done text.
                            int percent = (int)(((double)(UIController.getUIs().msgFormUI.progressBar1.Value - UIController.getUIs().msgFormUI.progressBar1.Minimum) / (double)(UIController.getUIs().msgFormUI.progressBar1.Maximum - UIController.getUIs().msgFormUI.progressBar1.Minimum)) * 100);
                            if (percent == 100)
                                UIController.getUIs().msgFormUI.syncLab.Text = L10n.getL10nStr("UpdateFwDone");
                            else
                                UIController.getUIs().msgFormUI.syncLab.Text = String.Format(L10n.getL10nStr("UpdatePercent"), percent.ToString());
                        }));
                        
                        _receiveBuff = new byte[0];
                        connection.BaudRate = 460800;
                        connection.setDataReceiver(UpgradeProcessState);
                        _watchState = 12;
                        unsetCommandLock();
                        return;
                    }
                    else
                    {
                        Log.logger.error("[UpgradeProcess] Data in the response is not equal to the ackValue.");
                        _receiveBuff = new byte[0];
                        connection.BaudRate = 460800;
                        connection.setDataReceiver(BootloadIdleState);
                        _watchState = 7;
                        return;
                    }
                }
                else if (_receiveBuff != null && _receiveBuff.Length < ackSize)
                {
                    connection.setDataReceiver(UpgradeProcessState);
                    _watchState = 12;
                    return;
                }
                else
                {
                    Log.logger.error("[UpgradeProcess] Received data length(" + _receiveBuff.Length + ") > ackSize(" + ackSize + ") . Content:" + _receiveBuff);
                    _receiveBuff = new byte[0];
                    connection.BaudRate = 460800;
                    connection.setDataReceiver(BootloadIdleState);
                    _watchState = 7;
                }
            }
        }
    }
}
