/*
 * Translates interface strings through a table read from IxlaNix.lang under Program.Root on the
 * first call to T. A string with no entry comes back unchanged.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace IxlaNix
{
    // перевод строк из IxlaNix.lang (строки «исходный|перевод»), читается один раз
    internal static class L
    {
        /// <summary>
        /// Setting this to null makes the next T call read the file again, which the tests do after
        /// changing Program.Root.
        /// </summary>
        internal static Dictionary<string, string> Table;

        public static string T(string s)
        {
            if (Table == null)
            {
                Dictionary<string, string> t = new Dictionary<string, string>();
                string p = Path.Combine(Program.Root, "IxlaNix.lang");
                if (File.Exists(p))
                    foreach (string line in File.ReadAllLines(p, Encoding.UTF8))
                    {
                        int i = line.IndexOf('|');
                        // The text before the first | is the key. A line without a separator is
                        // skipped, and a later line for the same key replaces an earlier one.
                        if (i > 0) t[line.Substring(0, i)] = line.Substring(i + 1);
                    }
                // The table is stored even when the file is missing, so a missing file yields an
                // empty table and is not looked for again.
                Table = t;
            }
            string r;
            return Table.TryGetValue(s, out r) ? r : s;
        }
    }
}
