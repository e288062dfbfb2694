/*
 * Holds process-wide settings and a few file helpers behind two static instances, Globals.values
 * and Globals.functions, both built when the Globals type is first used. The GlobalValue
 * constructor sets names, sizes, timeouts, file paths and server addresses, and fills the saved
 * login fields from the registry through RegTable. When the engineer ini file exists, the
 * constructor also turns on DEV mode and lets that file override servers and the login check.
 * After construction, only the public login fields and the cookie, profileData, uploadSuccess and
 * isChinaVersion setters can change values; isChinaVersion also changes which address two server
 * getters return.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace RunWatch
{
    public class Globals
    {
        /// <summary>
        /// Private, so the class only serves as a holder for the two static instances.
        /// </summary>
        private Globals() { }

        /// <summary>
        /// Created during static initialization of Globals, so the registry and file reads in the
        /// GlobalValue constructor run the first time any code touches Globals. If that constructor
        /// throws, the runtime raises a TypeInitializationException, and Globals stays unusable for
        /// the rest of the process.
        /// </summary>
        private static GlobalValue _values = new GlobalValue();
        public static GlobalValue values
        {
            get
            {
                return _values;
            }
            // The private setter has an empty body, so an assignment would be silently dropped;
            // the field alone holds the instance. Every private setter below follows the same
            // pattern.
            private set
            {
            }
        }

        private static GlobalFunction _functions = new GlobalFunction();

        public static GlobalFunction functions
        {
            get
            {
                return _functions;
            }
            private set
            {
            }
        }

        /// <summary>
        /// Stateless file helpers; each call opens its own stream and disposes it before returning.
        /// </summary>
        public class GlobalFunction
        {
            /// <summary>
            /// FileMode.Append creates the file when it is missing and starts writing at its end,
            /// so the bytes always follow any existing content.
            /// </summary>
            public void AppendAllBytes(string path, byte[] bytes)
            {
                using (FileStream stream = new FileStream(path, FileMode.Append))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Close();
                }
            }
            /// <summary>
            /// OpenOrCreate makes an empty file when none exists, and then the whole buffer comes
            /// back as zeros. Any part that the single Read call leaves unfilled, such as the part
            /// past the end of the file, also stays zero, so the result always has exactly length
            /// bytes.
            /// </summary>
            public byte[] ReadBytes(string path, int offset, int length)
            {
                using (FileStream stream = new FileStream(path, FileMode.OpenOrCreate))
                {
                    byte[] buffer = new byte[length];
                    stream.Seek(offset, System.IO.SeekOrigin.Begin);
                    stream.Read(buffer, 0, length);
                    return buffer;
                }
            }
            /// <summary>
            /// Writes a gzip copy beside the source, named as its full name plus .gz, and
            /// File.Create overwrites any earlier copy. Hidden files and files whose extension is
            /// already .gz are skipped, and nothing is written for them.
            /// </summary>
            public void Compress(System.IO.FileInfo fi)
            {
                // Get the stream of the source file.
                using (System.IO.FileStream inFile = fi.OpenRead())
                {
                    // Prevent compressing hidden and already compressed files.
                    if ((File.GetAttributes(fi.FullName)
                        & FileAttributes.Hidden)
                        != FileAttributes.Hidden & fi.Extension != ".gz")
                    {
                        // Create the compressed file.
                        using (System.IO.FileStream outFile = System.IO.File.Create(fi.FullName + ".gz"))
                        {
                            // The gzip stream wraps outFile, so disposing it at the end of this
                            // block finishes the compressed data and then closes outFile as well.
                            using (System.IO.Compression.GZipStream Compress =
                                new System.IO.Compression.GZipStream(outFile,
                                System.IO.Compression.CompressionMode.Compress))
                            {
                                // Copy the source file into 
                                // the compression stream.
                                inFile.CopyTo(Compress);
                                Console.WriteLine("Compressed {0} from {1} to {2} bytes.",
                                    fi.Name, fi.Length.ToString(), outFile.Length.ToString());
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// CreateDirectory also creates missing parent folders and does nothing when the folder
            /// already exists. Every failure is swallowed, so a problem only shows up later, when
            /// writes to the derived paths fail; the log file is one of those paths.
            /// </summary>
            public void setBaseTempFolder() 
            {
                string dir = Globals.values.WRITE_DIR;  
                try
                {
                    Directory.CreateDirectory(dir);
                }
                catch
                {

                }
            }

        }

        /// <summary>
        /// The constructor does all the setup. The getters below mostly return their fields
        /// unchanged, apart from the server, language and version getters, which choose or compute
        /// a value.
        /// </summary>
        public class GlobalValue
        {
            private string _app_name;
            private string _watch_name;
            private string _uniqueKey;
            private string _app_version;
            private string _driver_version;
            private string[] _languages;
            private Dictionary<string, string> _languagesForServer;
            
            /// <summary>
            /// Plain sizes and counts handed to other code; this class only stores them.
            /// </summary>
            private int _procSize;
            private int _writeProcSize;
            private int _pageSize;
            private int _headerPageSize;
            /// <summary>
            /// Timing values, given in milliseconds according to the comments beside their
            /// assignments in the constructor.
            /// </summary>
            private int _waitThreshold;
            private int _eraseThreshold;
            private int _waitThresholdForMemory;
            private int _uploadThreshold;
            private int _waitLoginThreshold;
            private int _retryThreshold;
            private int _dryRunTimes;
            private int _upgradeRetryThreshold;
            private int _sleepWhenRetry;
            private int _sleepWhenProcess;
            private int _FLASH_MEMORY_SIZE;
            private int _MaxNumRecords;
            private int _runStartPosition1;
            private int _runStartPosition2;
            private int _uploadSuccess;

            /// <summary>
            /// True exactly when the DEVINFO file existed at construction; the check is never
            /// repeated.
            /// </summary>
            private bool _DEV;
            private string _WRITE_DIR;
            private string _OUPUT_FILE;
            private string _CHECK_FILE;
            private string _UPGRADE_FILE;
            private string _UPGRADE_FILE_DEV;
            private string _LOG_FILE;
            private string _SYSINFO;
            private string _DEVINFO;
            private string _OSVersion;
            private string _DevVersion;
            private string _downloadPage;
            private ProfileSummaryData _profileData;
            private string _cookie;

            private string _wsfmsServer;
            private string _evraVexServer;
            private string _evraVexServerChina;
            private string _runServer;
            private string _runServerChina;
            private string _updateURL;

            /// <summary>
            /// Defaults to true; only the DEVINFO file can turn it off.
            /// </summary>
            private bool _loginCheck;
            /// <summary>
            /// These login values are public fields rather than properties, so any code can
            /// overwrite them directly. The constructor fills them from the registry.
            /// </summary>
            public string _LoginType;
            public string _LoginToken;
            public string _LoginGID;
            public string _LoginUID;

            /// <summary>
            /// While false, the getters return the default accounts and run server addresses; the
            /// China addresses are used only when this is true.
            /// </summary>
            private bool _isChinaVersion;

            /// <summary>
            /// Order matters here: the file paths must be set before the DEVINFO check reads
            /// _DEVINFO, and the defaults must be set before the ini file overrides some of them.
            /// </summary>
            public GlobalValue()
            {
                _app_name = "EvraVex Run!";
                _watch_name = "GoWatch770";
                _app_version = "16.11.001";
                _driver_version = "6.7.0.0";

                _uniqueKey = "www.vendor.example";

                // server / locale <=> browser language
                _languages = new String[] { "zh-tw", "en-us", "zh-cn", "ja-jp" };
                // The keys must match the entries of _languages exactly. languagesForServer looks
                // up this dictionary only after finding the language in the array, so a language
                // added to the array without a key here would throw KeyNotFoundException.
                _languagesForServer = new Dictionary<string, string>();
                _languagesForServer.Add("zh-tw", "zh_TW");
                _languagesForServer.Add("en-us", "en_US");
                _languagesForServer.Add("zh-cn", "zh_CN");
                _languagesForServer.Add("ja-jp", "ja_JP");

                _procSize = 128;
                _writeProcSize = 128;
                _pageSize = 32768;
                _headerPageSize = 40;
                _sleepWhenRetry = 1000;
                _sleepWhenProcess = 20;
                //5000  5.00s
                _waitThreshold = 5000;
                _waitThresholdForMemory = 10000;
                //30000 30.00s
                _eraseThreshold = 30000;
                //120000 120.00s
                _uploadThreshold = 120000;
                //30000 30.00s
                _waitLoginThreshold = 30000;
                //4
                _retryThreshold = 4;
                _dryRunTimes = 5;
                _upgradeRetryThreshold = 5;
                //8388608 byte
                _FLASH_MEMORY_SIZE = 8388608;

                // The two version strings start empty so their getters know they still have to
                // compute them; cookie starts as null instead.
                _OSVersion = "";
                _DevVersion = "";
                _cookie = null;

                _MaxNumRecords = 85;
                _runStartPosition1 = 32768;
                _runStartPosition2 = 36864;

                // -1 is the starting value; only the public setter changes it.
                _uploadSuccess = -1;

                // A profile with gid 0 exists from the start, so profileData is non-null unless
                // some code assigns null.
                _profileData = new ProfileSummaryData();
                _profileData.gid = 0;

                // Every file path below but DEVINFO is this folder plus a name joined with +, so the
                // trailing backslash must stay. The folder itself is only created by setBaseTempFolder.
                _WRITE_DIR = @"c:\Temp\MelreZo\";
                _OUPUT_FILE = _WRITE_DIR + @"dl.bin";
                _CHECK_FILE = _WRITE_DIR + @"DlDa.bin";
                _UPGRADE_FILE = _WRITE_DIR + @"fw.bin";
                _UPGRADE_FILE_DEV = _WRITE_DIR + @"Dfwev.bin";
                _LOG_FILE = _WRITE_DIR + @"LogFile.txt";
                _SYSINFO = _WRITE_DIR + @"system.ini";
                // DEVINFO redirects the servers, so it is read from the user's own folder, which
                // other users cannot write, not from the shared temp folder.
                _DEVINFO = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelreZo", "engineer.ini");

                _wsfmsServer = "https://wsfms.vendor.example";
                _evraVexServer = "https://accounts.vendor.example";
                _runServer = "http://run.vendor.example";
                _evraVexServerChina = "https://accounts.vendor-cn.example";
                _runServerChina = "http://run.vendor-cn.example";
                _updateURL = "http://about.vendor.example/gowatch770/#tool";
                _downloadPage = "http://www.vendor.example/download/#gowatch820i";

                _isChinaVersion = false;
                _loginCheck = true;
                // Each registry read that yields null is replaced by an empty string, so all four
                // login fields are non-null after construction.
                _LoginGID = RegTable.GetRegistData("SocialNetwork gid");
                if (_LoginGID == null)
                {
                    _LoginGID = "";
                }
                _LoginType = RegTable.GetRegistData("SocialNetwork service");
                if (_LoginType == null)
                {
                    _LoginType = "";
                }
                _LoginUID = RegTable.GetRegistData("SocialNetwork uid");
                if (_LoginUID == null)
                {
                    _LoginUID = "";
                }
                _LoginToken= RegTable.GetRegistData("SocialNetwork token");
                if (_LoginToken == null)
                {
                    _LoginToken = "";
                }

                // The existence of the file alone decides DEV. An empty file still turns DEV on;
                // it just overrides nothing.
                if (File.Exists(_DEVINFO))
                {
                    _DEV = true;
                    IniFile ini = new IniFile(_DEVINFO, false);
                    string value = null;
                    // A key replaces its default only when the value read is not empty; an empty
                    // value keeps the default.
                    value = ini.IniReadValue("server", "wsfmsServer");
                    if (value != "")
                    {
                        _wsfmsServer = value;
                    }
                    // This override replaces only the non-China address. While isChinaVersion is
                    // true, the getter returns the China address, so the override has no effect;
                    // runServer behaves the same way.
                    value = ini.IniReadValue("server", "evraVexServer");
                    if (value != "")
                    {
                        _evraVexServer = value;
                    }
                    value = ini.IniReadValue("server", "runServer");
                    if (value != "")
                    {
                        _runServer = value;
                    }
                    // Only the exact lower-case texts true and false change loginCheck; any other
                    // text, such as True, leaves it at the default true.
                    value = ini.IniReadValue("setting", "loginCheck");
                    if (value != "")
                    {
                        if (value == "true")
                        {
                            _loginCheck = true;
                        }
                        else if (value == "false")
                        {
                            _loginCheck = false;
                        }
                    }

                }
                else
                {
                    _DEV = false;
                }
            }
            public string APP_NAME
            {
                get
                {
                    return _app_name;
                }
                private set
                {
                }
            }

            public string WATCH_NAME
            {
                get
                {
                    return _watch_name;
                }
                private set
                {
                }
            }

            public string uniqueKey
            {
                get
                {
                    return _uniqueKey;
                }
                private set
                {
                }
            }


            public string APP_VERSION
            {
                get
                {
                    return _app_version;
                }
                private set
                {
                }
            }
            public string[] languages
            {
                get
                {
                    return _languages;
                }
                private set
                {
                }
            }
            public string languagesForServer
            {
                get
                {
                    // This Contains is the LINQ search over the array and compares strings
                    // case-sensitively. For example, ja-jp maps to ja_JP, while JA-JP, an unlisted
                    // language or a null current language all fall back to the zh-tw entry, zh_TW.
                    if (L10n.CurrentLang != null && _languages.Contains(L10n.CurrentLang))
                    {
                        return _languagesForServer[L10n.CurrentLang];
                    }
                    else
                    {
                        return _languagesForServer["zh-tw"];
                    }
                }
                private set
                {
                }
            }
            public bool DEV
            {
                get
                {
                    return _DEV;
                }
                private set
                {
                }
            }

            /// <summary>
            /// Readable and writable by any code; this class only stores the value and never
            /// interprets it.
            /// </summary>
            public int uploadSuccess
            {
                get
                {
                    return _uploadSuccess;
                }
                set
                {
                    _uploadSuccess = value;
                }
            }


            public string OSVersion
            {
                get
                {
                    // An empty string means the value is not yet computed. The first read stores
                    // the text of Environment.OSVersion, and later reads return that stored text.
                    if (_OSVersion == "")
                    {
                        OperatingSystem os = Environment.OSVersion;
                        _OSVersion = os.ToString();
                        return _OSVersion;
                    }
                    else
                    {
                        return _OSVersion;
                    }
                }
                private set
                {
                }
            }

            public string DevVersion
            {
                get
                {
                    if (_DevVersion == "")
                    {
                        // Reads the file version of the executing assembly's file on disk and
                        // stores it, as OSVersion does. If that file has no version resource,
                        // FileVersion is null and the format gives an empty string, so the lookup
                        // runs again on the next read.
                        System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                        FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(assembly.Location);
                        _DevVersion = string.Format("{0}", fvi.FileVersion);
                        return _DevVersion;
                    }
                    else
                    {
                        return _DevVersion;
                    }
                }
                private set
                {
                }
            }
            public string cookie
            {
                get
                {
                    return _cookie;
                }
                set
                {
                    _cookie = value;
                }
            }
            /// <summary>
            /// Replaceable by any code; whatever is assigned is what later reads return, with no
            /// copy made here.
            /// </summary>
            public ProfileSummaryData profileData
            {
                get
                {
                    return _profileData;
                }
                set
                {
                    _profileData = value;
                }
            }
            public int procSize
            {
                get
                {
                    return _procSize;
                }
                private set
                {
                }
            }

            public int writeProcSize
            {
                get
                {
                    return _writeProcSize;
                }
                private set
                {
                }
            }

            public int pageSize
            {
                get
                {
                    return _pageSize;
                }
                private set
                {
                }
            }

            public int headerPageSize
            {
                get
                {
                    return _headerPageSize;
                }
                private set
                {
                }
            }

            public int waitThreshold
            {
                get
                {
                    return _waitThreshold;
                }
                private set
                {
                }
            }

            public int waitThresholdForMemory
            {
                get
                {
                    return _waitThresholdForMemory;
                }
                private set
                {
                }
            }

            public int eraseThreshold
            {
                get
                {
                    return _eraseThreshold;
                }
                private set
                {
                }
            }

            public int uploadThreshold
            {
                get
                {
                    return _uploadThreshold;
                }
                private set
                {
                }
            }

            public int waitLoginThreshold
            {
                get
                {
                    return _waitLoginThreshold;
                }
                private set
                {
                }
            }

            public int retryThreshold
            {
                get
                {
                    return _retryThreshold;
                }
                private set
                {
                }
            }

            public int dryRunTimes
            {
                get
                {
                    return _dryRunTimes;
                }
                private set
                {
                }
            }
            public int upgradeRetryThreshold
            {
                get
                {
                    return _upgradeRetryThreshold;
                }
                private set
                {
                }
            }
            
            public int sleepWhenRetry
            {
                get
                {
                    return _sleepWhenRetry;
                }
                private set
                {
                }
            }
            
            public int sleepWhenProcess
            {
                get
                {
                    return _sleepWhenProcess;
                }
                private set
                {
                }
            }
            public int FLASH_MEMORY_SIZE
            {
                get
                {
                    return _FLASH_MEMORY_SIZE;
                }
                private set
                {
                }
            }
            public int MaxNumRecords
            {
                get
                {
                    return _MaxNumRecords;
                }
                private set
                {
                }
            }

            public int runStartPosition1
            {
                get
                {
                    return _runStartPosition1;
                }
                private set
                {
                }
            }
            public int runStartPosition2
            {
                get
                {
                    return _runStartPosition2;
                }
                private set
                {
                }
            }
            public string WRITE_DIR
            {
                get
                {
                    return _WRITE_DIR;
                }
                private set
                {
                }
            }

            public string OUPUT_FILE
            {
                get
                {
                    return _OUPUT_FILE;
                }
                private set
                {
                }
            }

            public string CHECK_FILE
            {
                get
                {
                    return _CHECK_FILE;
                }
                private set
                {
                }
            }

            public string UPGRADE_FILE
            {
                get
                {
                    return _UPGRADE_FILE;
                }
                private set
                {
                }
            }

            public string UPGRADE_FILE_DEV
            {
                get
                {
                    return _UPGRADE_FILE_DEV;
                }
                private set
                {
                }
            }

            public string LOG_FILE
            {
                get
                {
                    return _LOG_FILE;
                }
                private set
                {
                }
            }
            public string SYSINFO
            {
                get
                {
                    return _SYSINFO;
                }
                private set
                {
                }
            }
            /// <summary>
            /// Unlike the other paths, this one does not sit under WRITE_DIR, and setBaseTempFolder
            /// does not create its folder.
            /// </summary>
            public string DEVINFO
            {
                get
                {
                    return _DEVINFO;
                }
                private set
                {
                }
            }

            public string wsfmsServer
            {
                get
                {
                    return _wsfmsServer;
                }
                private set
                {
                }
            }
            public string evraVexServer
            {
                get
                {
                    // The address is chosen from isChinaVersion on every read, so changing that
                    // flag redirects later calls without rebuilding anything.
                    if (_isChinaVersion)
                    {
                        return _evraVexServerChina;
                    }
                    else
                    {
                        return _evraVexServer;
                    }
                }
                private set
                {
                }
            }
            public string runServer
            {
                get
                {
                    // Same choice as evraVexServer: the flag is checked on each read, and the
                    // DEVINFO override only affects the non-China branch.
                    if (_isChinaVersion)
                    {
                        return _runServerChina;
                    }
                    else
                    {
                        return _runServer;
                    }
                }
                private set
                {
                }
            }

            public string updateURL
            {
                get
                {
                    return _updateURL;
                }
                private set
                {
                }
            }

            public bool loginCheck
            {
                    get
                    {
                        return _loginCheck;
                    }
                    private set
                    {
                    }
            }

            public string driverVersion
            {
                get
                {
                    return _driver_version;
                }
                private set
                {
                }
            }

            public string downloadPage
            {
                get
                {
                    return _downloadPage;
                }
                private set{
                }
            }

            public bool isChinaVersion
            {
                get
                {
                    return _isChinaVersion;
                }
                // Switches which server both evraVexServer and runServer return.
                set
                {
                    _isChinaVersion = value;
                }
            }

            /// <summary>
            /// Nested in GlobalValue, so other code has to name it as Globals.GlobalValue.Cmd.
            /// </summary>
            public enum Cmd
            {
                BOOT_ROM_START_CMD1 = 0xA0,//160
                BOOT_ROM_START_CMD2 = 0x0A,//10
                BOOT_ROM_START_CMD3 = 0x50,//80
                BOOT_ROM_START_CMD4 = 0x05,//5
                BOOT_ROM_WRITE_CMD = 0xA1,//161
                BOOT_ROM_CHECKSUM_CMD = 0xA4,//164
                BOOT_ROM_READ_CMD = 0xA5,//165
                BOOT_ROM_JUMP_CMD = 0xA8,//168
            }

        }
    }
}
