/*
 * Parses an update list of |-separated lines into a Manifest, where the first field picks the kind
 * of record. Lines of an unknown kind, blank ones included, are ignored. SaveCached stores raw
 * bytes as IxlaNix.manifest under Program.Root.
 */
using System.Collections.Generic;
using System.IO;

namespace IxlaNix
{
    /// <summary>
    /// One game file: its relative path, expected size and SHA-256, and the address it downloads
    /// from.
    /// </summary>
    internal class ManifestFile
    {
        public string Path, Url, Sha;
        public long Size;
    }

    // список обновлений: строка на запись, поля через «|»
    internal class Manifest
    {
        /// <summary>
        /// Zero when the list has no serial line.
        /// </summary>
        public int Serial;
        public string GameExe, AuthUrl, LauncherVersion, LauncherSha, ClientVersion, ClientUrl;
        public long LauncherSize, ClientSize;
        public readonly List<ManifestFile> Files = new List<ManifestFile>();
        public readonly List<string> Deletes = new List<string>();
        /// <summary>
        /// Each server is {name, host, port}.
        /// </summary>
        public readonly List<string[]> Servers = new List<string[]>();

        public static Manifest Parse(string text)
        {
            Manifest m = new Manifest();
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                string[] p = raw.Split('|');
                // A repeated single-value kind overwrites the earlier value, while list kinds add
                // up in order. A missing field or a non-numeric number throws from the indexing or
                // Parse call.
                switch (p[0])
                {
                    case "serial": m.Serial = int.Parse(p[1]); break;
                    case "game": m.GameExe = p[1]; break;
                    case "auth": m.AuthUrl = p[1]; break;
                    // client|version|url|size; launcher lines give version, sha and size in the
                    // same order.
                    case "client": m.ClientVersion = p[1]; m.ClientUrl = p[2]; m.ClientSize = long.Parse(p[3]); break;
                    case "launcher": m.LauncherVersion = p[1]; m.LauncherSha = p[2]; m.LauncherSize = long.Parse(p[3]); break;
                    case "server": m.Servers.Add(new string[] { p[1], p[2], p[3] }); break;
                    case "delete": m.Deletes.Add(p[1]); break;
                    // file|path|size|sha with an optional fifth field. Without it the address is
                    // the path itself, so "file|a.txt|3|aa" downloads from a.txt.
                    case "file": m.Files.Add(new ManifestFile { Path = p[1], Size = long.Parse(p[2]), Sha = p[3], Url = p.Length > 4 ? p[4] : p[1] }); break;
                }
            }
            return m;
        }

        public static void SaveCached(byte[] data)
        {
            // Writes the bytes exactly as received, replacing any earlier copy.
            File.WriteAllBytes(Path.Combine(Program.Root, "IxlaNix.manifest"), data);
        }
    }
}
