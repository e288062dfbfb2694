/*
 * Finds and talks to a care device on a serial port. getCare walks the ports the connection
 * reports, skipping those in the list given to the constructor as well as COM1 and COM2. On each
 * port it opens, it sends an application-state query at 9600 baud and then, if nothing answered, a
 * bootloader query at 38400 baud. Each probe installs its own data receiver before writing, then
 * polls the volatile _careState until that receiver sets it or a time limit passes. The receiver
 * empties the buffer, restores NoneStateReceiver and releases the command lock, which keeps a
 * second query from going out while one is still waiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Threading;
using RunWatch.Properties;
using System.Management;

namespace RunWatch
{
    public class Care
    {
        /* Public fields, properties and their accessors */
        public volatile CareState _careState;  // ap or bootloader
        /* Private fields, properties and their accessors */
        private string _PortName;
        /// <summary>
        /// Ports to skip while searching, stored as the same list object passed to the constructor.
        /// </summary>
        private List<string> _otherPorts;
        private SerialPortHandler connection;
        /// <summary>
        /// Held from the moment a probe passes checkCommandLock until its receiver accepts a reply
        /// or the probe gives up.
        /// </summary>
        private bool _commandLock; // Multi-thread control
        private Object _commandAreaLock = new Object(); // Multi-thread lockobject
        /// <summary>
        /// Bytes received so far for the current probe; each probe empties it before writing and
        /// each receiver empties it once it accepts a reply.
        /// </summary>
        private byte[]
            _receiveBuff;
        private int  // Treat bootloader. The ack size with no uart transport header.
            _ackSize;
        private byte[]
            _ackValue;
        private Thread _careBackground;

        /* Public methods */
        public Care(List<string> otherPorts)
        {
            _commandLock = false;
            _otherPorts = otherPorts;
            _receiveBuff = new byte[0];
            _careState = CareState.NONE;
            _ackSize = 0;
            _ackValue = new byte[0];
            _careBackground = null;
            // The connection starts with NoneStateReceiver as its data handler, so incoming bytes
            // are dropped until a probe installs its own receiver.
            connection = new SerialPortHandler(NoneStateReceiver, ErrorReceiver);
        }

        /// <summary>
        /// Returns the connection's port object, whose settings change whenever getCare, a probe or
        /// JumpBootloader reconnects or changes the baud rate.
        /// </summary>
        public System.IO.Ports.SerialPort getSerialPort()
        {
            return connection.serialPort;
        }

        // Return the name of care or null
        public String getCare()
        {
            // Find the identification of watch
            List<string> allPorts = connection.getPorts();
            // Reversed so the ports are tried starting from the end of the list that getPorts
            // returns.
            allPorts.Reverse();
            // Cleared so that both probes, which only send while the state is NONE, run during
            // this search.
            _careState = CareState.NONE;
            foreach (string port in allPorts)
            {
                // Skip usbs using for watches
                if (_otherPorts.Contains(port) || port == "COM1" || port == "COM2")
                    continue;
                // Named before the probes, so a probe that cannot write recycles this port.
                _PortName = port;
                // A port that fails to open goes straight to close and then to the next port.
                if (connection.connect(port))
                {
                    // The AP probe runs first, and the bootloader probe tries the same open port
                    // only if the state is still NONE.
                    queryCareInApState(); // AP state
                    if (_careState != CareState.NONE)
                    {
                        _PortName = port;
                        return port;
                    }
                    checkBootloader(); // Bootloader state
                    if (_careState != CareState.NONE)
                    {
                        _PortName = port;
                        return port;
                    }
                }
                // Reached when the port would not open or neither probe got a reply; the port is
                // closed before the next one is tried.
                connection.close();
            }
            // Null means that no port outside the skipped ones answered either probe.
            return null;
        }

        // Close care connection
        public void destroy()
        {
            connection.close();
        }

        /// <summary>
        /// Test-and-set under _commandAreaLock: it returns true if the lock was already held,
        /// otherwise it takes the lock and returns false, so a caller that sees false owns the lock
        /// and must release it with unsetCommandLock.
        /// </summary>
        public Boolean checkCommandLock()
        {
            lock (_commandAreaLock)
            {
                if (_commandLock == true)
                    return true;
                else
                {
                    _commandLock = true;
                    return false;
                }
            }
        }

        public void unsetCommandLock()
        {
            lock (_commandAreaLock)
            {
                _commandLock = false;
            }
        }

        public void setCommandLock()
        {
            lock (_commandAreaLock)
            {
                _commandLock = true;
            }
        }

        /// <summary>
        /// Returns a new array holding buff1 followed by buff2 and changes neither argument; both
        /// must be non-null because their lengths are read. For example, {1,2} and {3} give
        /// {1,2,3}.
        /// </summary>
        private byte[] concatBuffer(byte[] buff1, byte[] buff2)
        {
            byte[] c = new byte[buff1.Length + buff2.Length];
            Buffer.BlockCopy(buff1, 0, c, 0, buff1.Length);
            Buffer.BlockCopy(buff2, 0, c, buff1.Length, buff2.Length);
            return c;
        }

        public Boolean isAlive()
        {
            return false;
        }

        /// <summary>
        /// Synchronized on this instance; aborts the background thread if it is running and waits
        /// for it to end before clearing the field.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void closeBackGroundWork()
        {
            if (_careBackground != null && _careBackground.IsAlive)
            {
                _careBackground.Abort();
                _careBackground.Join();
                _careBackground = null;
            }
        }

        /// <summary>
        /// Sends the jump command at 9600 baud, first reopening the port with 250 ms pauses if it
        /// is closed or set to another rate. Returns true when writeData reports 1 and does not
        /// wait for any reply.
        /// </summary>
        public Boolean JumpBootloader()
        {
            byte[] JUMP_BOOTLOADER = { 0xF0, 0x02, 0x00, 0x15, 0xFF, 0xEA, 0xF0 };
            // 1. Check connection
            if (!connection.Connected || connection.BaudRate != 9600)
            {
                connection.close();
                Thread.Sleep(250);
                connection.BaudRate = 9600;
                connection.connect();
                Thread.Sleep(250);
            }
            // 2. Write data
            int ret = connection.writeData(JUMP_BOOTLOADER, 0, JUMP_BOOTLOADER.Length); // The data would be sent non-sync.
            if (ret == 1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends the application-state query and blocks the calling thread until ApStateeReceiver
        /// sets the state to AP or about 5500 ms pass. Returns without sending if a state is
        /// already known or another command holds the lock.
        /// </summary>
        public void queryCareInApState()
        {
            int wait_slot = Globals.values.sleepWhenProcess;
            byte[] QUERY_CARE_IN_AP = { 0xF0, 0x02, 0x00, 0xCA, 0xFF, 0x35, 0xF0 };
            if (_careState == CareState.NONE && !checkCommandLock()) // Prevent duplicated sending commands
            {
                // 0. Set the data receiver
                connection.setDataReceiver(ApStateeReceiver);
                // 1. Check connection
                connection.BaudRate = 9600;
                // Emptied before the write so that bytes left from an earlier probe can't be read
                // as part of this reply.
                _receiveBuff = new byte[0];
                setCommandLock();
                // 2. Write data
                int ret = connection.writeData(QUERY_CARE_IN_AP, 0, QUERY_CARE_IN_AP.Length, 2); // The data would be sent non-sync
                // Only a write result of 1 goes on to wait for a reply; any other result takes the
                // branch that recycles the port.
                if (ret == 1)
                {
                    // 3. wait
                    int wait_count = 0;
                    // _careState is volatile, so this loop sees the value the receiver writes.
                    // With sleepWhenProcess at 100 ms, the loop sleeps at most 55 times.
                    while (_careState == CareState.NONE)
                    {
                        wait_count += wait_slot;
                        Thread.Sleep(wait_slot);
                        // The loop stops at a fixed 5500 ms; only a wait that ends with no reply
                        // is a timeout below.
                        if (wait_count >= 5500)
                            break;
                    }
                    if (_careState == CareState.NONE)
                    {
                        Log.logger.error("[QueryVersionSend] Cannot get the version");
                        // On timeout no receiver accepted a reply, so the probe's receiver is
                        // still installed; swapping it out here makes late bytes get ignored.
                        connection.setDataReceiver(NoneStateReceiver);
                        _careState = CareState.NONE;
                        unsetCommandLock();
                        return;
                    }
                }
                else
                {
                    Log.logger.error("[QueryVersionSend] Cannot get the version and cannot connect to the device");
                    // Recycle the port
                    DeviceController.getInstance().removeWatchDevice(_PortName);
                    UIController.getUIs().unsetDeviceName(_PortName);
                    unsetCommandLock();
                    return;
                }
            }
            else
            {
                Log.logger.error("[QueryVersionSend] Should not send this command at this time.");
            }
        }

        /// <summary>
        /// Follows the same flow as queryCareInApState, but at 38400 baud, with
        /// BootloadStateReceiver, and with the wait limit taken from Globals.values.waitThreshold
        /// instead of a fixed 5500 ms.
        /// </summary>
        public void checkBootloader()
        {
            int wait_slot = Globals.values.sleepWhenProcess;
            byte[] QUERY_MODE_IN_BOOTLOAD = { 0x63, 0x61, 0x72, 0x65, 0x02, 0x00, 0x00, 0x00, 0xCA, 0x00, 0xCA, 0xF0 };
            if (_careState == CareState.NONE && !checkCommandLock()) // Prevent duplicated sending commands
            {
                // 0. Set the data receiver
                connection.setDataReceiver(BootloadStateReceiver);
                // 1. Check connection
                connection.BaudRate = 38400;
                _receiveBuff = new byte[0];
                setCommandLock();
                // 2. Write data
                int ret = connection.writeData(QUERY_MODE_IN_BOOTLOAD, 0, QUERY_MODE_IN_BOOTLOAD.Length); // The data would be sent non-sync
                if (ret == 1)
                {
                    // 3. wait
                    int wait_count = 0;
                    while (_careState == CareState.NONE)
                    {
                        wait_count += wait_slot;
                        Thread.Sleep(wait_slot);
                        // The loop ends once the summed sleeps reach waitThreshold; for example,
                        // 100 ms slots with a 3000 ms threshold give at most 30 sleeps.
                        if (wait_count >= Globals.values.waitThreshold)
                            break;
                    }
                    if (_careState == CareState.NONE)
                    {
                        Log.logger.error("[QueryVersionSend] Cannot get the version");
                        connection.setDataReceiver(NoneStateReceiver);
                        _careState = CareState.NONE;
                        unsetCommandLock();
                        return;

                    }
                }
                else
                {
                    Log.logger.error("[QueryVersionSend] Cannot get the version and cannot connect to the device");
                    // Recycle the port
                    DeviceController.getInstance().removeWatchDevice(_PortName);
                    UIController.getUIs().unsetDeviceName(_PortName);
                    unsetCommandLock();
                    return;
                }
            }
            else
            {
                Log.logger.error("[QueryVersionSend] Should not send this command at this time.");
            }
        }

        public void ErrorReceiver()
        {
        }

        /// <summary>
        /// Installed between probes so that data arriving then is discarded.
        /// </summary>
        public void NoneStateReceiver(byte[] data, Boolean error)
        {
            //Do nothing
        }

        /// <summary>
        /// Any reply totalling two or more bytes, over one or more callbacks, is taken as the
        /// bootloader answering, and its content isn't checked. Callbacks flagged with an error are
        /// ignored.
        /// </summary>
        public void BootloadStateReceiver(byte[] data, Boolean error)
        {
            if (!error)
            {
                _receiveBuff = concatBuffer(_receiveBuff, data);
                if (_receiveBuff != null)
                {
                    if (_receiveBuff.Length > 1)
                    {
                        _receiveBuff = new byte[0];
                        connection.setDataReceiver(NoneStateReceiver);
                        _careState = CareState.BOOTLOADER;
                        unsetCommandLock();
                    }
                }
            }
        }

        /// <summary>
        /// Accepts the reply once the buffer begins with F0 03 00 after leading stray bytes are
        /// dropped; a header split across callbacks stays buffered. For example, F0 03 alone is
        /// kept, and a later chunk starting with 00 completes the match.
        /// </summary>
        public void ApStateeReceiver(byte[] data, Boolean error)
        {
            if (!error)
            {
                _receiveBuff = concatBuffer(_receiveBuff, data);
                if (_receiveBuff != null)
                {
                    // Stray bytes before the reply are dropped, so the check below looks at its
                    // first three bytes.
                    while (_receiveBuff.Length > 2 && !((_receiveBuff[0] == 0xF0) && (_receiveBuff[1] == 0x03) && (_receiveBuff[2] == 0x00)))
                        _receiveBuff = _receiveBuff.Skip(1).ToArray();
                    if (_receiveBuff.Length > 2)
                    {
                        if ((_receiveBuff[0] == 0xF0) && (_receiveBuff[1] == 0x03) && (_receiveBuff[2] == 0x00))
                        {
                            // Get version
                            _receiveBuff = new byte[0];
                            // The receiver is swapped back before the state is set, so by the time
                            // the waiting probe sees AP, no further bytes reach this method.
                            connection.setDataReceiver(NoneStateReceiver);
                            _careState = CareState.AP;
                            unsetCommandLock();
                        }
                    }
                }
            }
        }
    }
}
