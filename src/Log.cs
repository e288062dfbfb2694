/*
 * Appends timestamped lines to the log file path from Globals through one lazily created instance.
 * Each call opens the file, writes and flushes one line, and closes the file in finally, so
 * nothing stays open between calls. error and info always write, while trace writes only in DEV
 * mode. Every exception is swallowed, so logging never fails the caller, but lines can be lost
 * silently.
 */
using System;
using System.IO;

namespace RunWatch
{
    public class Log
    {
        private static Log _logger;
        private StreamWriter _logWriter;
        string fileName;

        private Log()
        {
            // Reading Globals here means the first use of the logger also builds the Globals
            // values, if nothing else has built them yet.
            fileName = Globals.values.LOG_FILE;
        }

        public static Log logger
        {
            get
            {
                if (_logger == null)
                {
                    _logger = new Log();
                }
                return _logger;
            }
            private set
            {
            }
        }


        public void error(String msg = "")
        {
            try
            {
                if (!File.Exists(fileName))
                {
                    // The file is missing in this branch, so creating it here gives the same
                    // result as appending.
                    _logWriter = new StreamWriter(fileName);
                }
                else
                {
                    _logWriter = File.AppendText(fileName);
                }
                // Local time on a 24-hour clock, giving lines of the form [yyyy-MM-dd
                // HH:mm:ss][Error] message.
                var timeString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                _logWriter.WriteLine("[" + timeString + "][Error] " + msg);
                _logWriter.Flush();
            }
            catch (Exception )
            {
                
            }
            finally
            {
                // _logWriter is a field, so this closes whichever writer the most recent call
                // opened.
                if(_logWriter != null){
                    _logWriter.Close();
                }
            }
        }

        public void info(String msg = "")
        {
            try
            {
                if (!File.Exists(fileName))
                {
                    _logWriter = new StreamWriter(fileName);
                }
                else
                {
                    _logWriter = File.AppendText(fileName);
                }
                var timeString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                _logWriter.WriteLine("[" + timeString + "][Info] " + msg);
                _logWriter.Flush();
            }
            catch (Exception)
            {

            }
            finally
            {
                if (_logWriter != null)
                {
                    _logWriter.Close();
                }
            }
        }

        public void trace(String msg = "")
        {
            try
            {
               
                // With DEV off, nothing is written, but the finally block still runs.
                if (Globals.values.DEV)
                {                  
                    if (!File.Exists(fileName))
                    {
                        _logWriter = new StreamWriter(fileName);
                    }
                    else
                    {
                        _logWriter = File.AppendText(fileName);
                    }
                    var timeString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    _logWriter.WriteLine("[" + timeString + "][Trace] " + msg);
                    _logWriter.Flush();
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                if (_logWriter != null)
                {
                    _logWriter.Close();
                }
            }
        }
       


    }
}
