/*
 * Reads and writes a Windows INI file through the kernel32 private-profile functions. The
 * constructor makes sure the file exists, or empties it when isDel is true, and stores its path.
 * Every later read and write goes to that one path. Single values come back as strings, and
 * ReadSection returns a section's entries as separate key=value strings.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace RunWatch
{
    public class IniFile
    {
        /// <summary>
        /// Set only when the constructor succeeds, and passed to every kernel32 call as the file to
        /// use.
        /// </summary>
        public string path;
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section,  string key,    string val,    string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileSection(string section, System.IntPtr lpReturnedString, int nSize, string lpFileName);

        /// <summary>
        /// INIFile Constructor.
        /// </summary>
        /// <PARAM name="INIPath"></PARAM>
        public IniFile(string INIPath, bool isDel)
        {
            try
            {
                // With isDel false, an existing file is left as it is and a missing one is created
                // empty; File.Create's stream is closed at once so the profile functions can open
                // the file.
                if (!isDel)
                {
                    if (!File.Exists(INIPath))
                    {
                        File.Create(INIPath).Close();
                    }
                }
                else
                {
                    // FileMode.Create truncates an existing file to zero length, so isDel true
                    // starts with no sections or keys.
                    FileStream fs = new FileStream(INIPath, FileMode.Create);
                    fs.Close();
                }
                path = INIPath;
            }
            catch (System.Exception ex)
            {
                // Any I/O failure is only logged, and path then stays unassigned.
                Log.logger.error("[INIFile] Message: " + ex.Message);
            }
        }

        /// <summary>
        /// Write Data to the INI File
        /// </summary>
        /// <PARAM name="Section"></PARAM>
        /// Section name
        /// <PARAM name="Key"></PARAM>
        /// Key Name
        /// <PARAM name="Value"></PARAM>
        /// Value Name
        public void IniWriteValue(string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, this.path);
        }

        /// <summary>
        /// Read Data Value From the Ini File
        /// </summary>
        /// <PARAM name="Section"></PARAM>
        /// <PARAM name="Key"></PARAM>
        /// <returns></returns>
        public string IniReadValue(string Section, string Key)
        {
            // The 255-character buffer caps the value, so a longer value comes back cut short; a
            // missing key or section yields the empty default.
            StringBuilder temp = new StringBuilder(255);
            GetPrivateProfileString(Section, Key, "", temp, 255, this.path);
            return temp.ToString();
        }

        public string[] ReadSection(string section)
        {
            StringBuilder returnString = new StringBuilder();
            // The section is copied into 2048 bytes of unmanaged memory, which the finally block
            // frees even when the call throws; a larger section is cut off.
            System.IntPtr pReturnedString = Marshal.AllocCoTaskMem(2048);
            try
            {
                int bytesReturned = GetPrivateProfileSection(section, pReturnedString, 2048, path);
                for (int i = 0; i < bytesReturned - 1; i++)
                {
                    // Each byte becomes one char, so the text is read as single-byte characters;
                    // splitting on '\0' then gives one key=value string per entry.
                    returnString.Append((char)Marshal.ReadByte(new System.IntPtr(pReturnedString.ToInt64() + i)));
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(pReturnedString);
            }
            string result = returnString.ToString();
            return result.Split(new char[1] { '\0' });
        }
    }
}
