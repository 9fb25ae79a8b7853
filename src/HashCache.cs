/*
 * Caches file hashes in a text file of path|size|ticks|sha lines. A cached hash counts only while
 * the file's length and UTC write time still match the ones stored with it. The constructor loads
 * the file once. Get, Put and Remove touch only the in-memory map, and nothing reaches disk until
 * Save rewrites the whole file.
 */
using System.Collections.Generic;
using System.IO;

namespace IxlaNix
{
    // кэш хешей: строки «путь|размер|время записи|sha»
    internal class HashCache
    {
        readonly string file;
        /// <summary>
        /// Maps a path to the rest of its line, size|ticks|sha.
        /// </summary>
        readonly Dictionary<string, string> map = new Dictionary<string, string>();

        public HashCache(string file)
        {
            this.file = file;
            if (File.Exists(file))
                foreach (string line in File.ReadAllLines(file))
                {
                    int i = line.IndexOf('|');
                    // Everything after the first | is kept as one value, so "a.txt|3|100|ab" maps
                    // a.txt to "3|100|ab". A line with no | or with | first is skipped, and a
                    // later line for the same path wins.
                    if (i > 0) map[line.Substring(0, i)] = line.Substring(i + 1);
                }
        }

        /// <summary>
        /// The trailing | stops a prefix check from matching a longer number. Length 3 with ticks
        /// 100 gives "3|100|", and "3|1000|ab" does not start with that.
        /// </summary>
        static string Stamp(FileInfo fi) { return fi.Length + "|" + fi.LastWriteTimeUtc.Ticks + "|"; }

        /// <summary>
        /// The cached sha counts only while the file's size and write time are unchanged.
        /// </summary>
        public string Get(string path, FileInfo fi)
        {
            string v;
            string stamp = Stamp(fi);
            // A stale entry gives null but stays in the map until Put or Remove replaces it.
            return map.TryGetValue(path, out v) && v.StartsWith(stamp) ? v.Substring(stamp.Length) : null;
        }

        public void Put(string path, FileInfo fi, string sha) { map[path] = Stamp(fi) + sha; }

        public void Remove(string path) { map.Remove(path); }

        public void Save()
        {
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, string> e in map) lines.Add(e.Key + "|" + e.Value);
            // Overwrites the whole file, with lines in the dictionary's enumeration order.
            File.WriteAllLines(file, lines);
        }
    }
}
