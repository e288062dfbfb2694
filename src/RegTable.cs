/*
 * Reads open the key under either hive, while writes always go to the current user's hive;
 * CreateSubKey makes the key there when it is absent.
 */
using Microsoft.Win32;

namespace RunWatch
{
    /// <summary>
    /// Values the program keeps in the registry under Software\MelreZo. A missing value reads as
    /// null.
    /// </summary>
    public class RegTable
    {
        private const string KEY = @"Software\MelreZo";

        public static string GetRegistData(string name)
        {
            return GetValue(Registry.CurrentUser, name);
        }

        public static string GetRegistDataFromLocalMachine(string name)
        {
            return GetValue(Registry.LocalMachine, name);
        }

        public static void SetRegistData(string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KEY))
            {
                // A null value is stored as an empty string.
                key.SetValue(name, value ?? "");
            }
        }

        private static string GetValue(RegistryKey root, string name)
        {
            using (RegistryKey key = root.OpenSubKey(KEY))
            {
                // A missing key and a value that is not a string both read as null.
                return key == null ? null : key.GetValue(name) as string;
            }
        }
    }
}
