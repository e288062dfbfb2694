using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace RunWatch
{
    /// <summary>
    /// The program's texts in the languages of Globals.values.languages, from the tables
    /// Lang/&lt;language&gt;.txt built into the exe. An empty or unknown language reads the zh-tw
    /// table, a key missing from a table is looked up in zh-tw, and a key missing there too comes
    /// back as itself. Control texts are keyed "FormName.controlName", a form's title "FormName".
    /// </summary>
    public class L10n
    {
        private const string DEFAULT_LANG = "zh-tw";
        private static Dictionary<string, Dictionary<string, string>> _tables = new Dictionary<string, Dictionary<string, string>>();
        private static object _tablesLock = new object();

        public static string CurrentLang;

        /// <summary>
        /// Loads the table of CurrentLang.
        /// </summary>
        public static void SetResources()
        {
            table(CurrentLang);
        }

        public static string getL10nStr(string key)
        {
            string value;
            if (table(CurrentLang).TryGetValue(key, out value) || table(DEFAULT_LANG).TryGetValue(key, out value))
            {
                return value;
            }
            return key;
        }

        /// <summary>
        /// Gives the form and every control under it that has a text in lang's table that text.
        /// </summary>
        public static void SwitchLanguage(Control form, string lang)
        {
            Dictionary<string, string> strings = table(lang);
            string value;
            if (strings.TryGetValue(form.Name, out value))
            {
                form.Text = value;
            }
            foreach (Control control in allControls(form))
            {
                if (strings.TryGetValue(form.Name + "." + control.Name, out value))
                {
                    control.Text = value;
                }
            }
        }

        private static IEnumerable<Control> allControls(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                yield return control;
                foreach (Control child in allControls(control))
                {
                    yield return child;
                }
            }
        }

        private static Dictionary<string, string> table(string lang)
        {
            if (lang == null || !Globals.values.languages.Contains(lang))
            {
                lang = DEFAULT_LANG;
            }
            lock (_tablesLock)
            {
                Dictionary<string, string> strings;
                if (!_tables.TryGetValue(lang, out strings))
                {
                    strings = new Dictionary<string, string>();
                    using (Stream stream = typeof(L10n).Assembly.GetManifestResourceStream("RunWatch.Lang." + lang + ".txt"))
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            int equals = line.IndexOf('=');
                            if (equals > 0 && !line.StartsWith("#"))
                            {
                                strings[line.Substring(0, equals)] = line.Substring(equals + 1).Replace("\\n", "\n");
                            }
                        }
                    }
                    _tables[lang] = strings;
                }
                return strings;
            }
        }
    }
}
