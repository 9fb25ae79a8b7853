/*
 * Keeps the server list of the last manifest passed to Remember and uses it three ways. Target
 * picks the first entry to ping, Resolve looks up an IPv4 address within a time limit, and Apply
 * writes the game's server list file only when its text would change.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace IxlaNix
{
    // серверы игры из проверенного списка обновлений
    internal static class ServerLink
    {
        /// <summary>
        /// Replaced as a whole by Remember and never changed here. Readers copy the reference into
        /// a local first, so each call works on one list.
        /// </summary>
        static List<string[]> servers = new List<string[]>();

        public static void Remember(Manifest m) { servers = m.Servers; }

        // первый сервер списка; false, пока списка нет
        public static bool Target(out string host, out int port)
        {
            List<string[]> s = servers;
            host = s.Count > 0 ? s[0][1] : null;
            port = s.Count > 0 ? int.Parse(s[0][2]) : 0;
            return host != null;
        }

        public static string Resolve(string host, int timeoutMs)
        {
            try
            {
                Task<IPAddress[]> t = Dns.GetHostAddressesAsync(host);
                // Waits at most timeoutMs. A timeout, a failure or a result with only IPv6
                // addresses gives null, and the lookup itself is not cancelled.
                if (t.Wait(timeoutMs))
                    foreach (IPAddress a in t.Result)
                        if (a.AddressFamily == AddressFamily.InterNetwork) return a.ToString();
            }
            catch { }
            return null;
        }

        // element/userdata/server/serverlist.txt в UTF-16, строка «имя<TAB>хост:порт» на сервер
        public static string Apply(string root)
        {
            List<string[]> s = servers;
            if (s.Count == 0) return null;
            StringBuilder sb = new StringBuilder();
            foreach (string[] e in s) sb.Append(e[0]).Append('\t').Append(e[1]).Append(':').Append(e[2]).Append("\r\n");
            string text = sb.ToString();
            string p = Path.Combine(root, "element", "userdata", "server", "serverlist.txt");
            // Returns null without writing when the file already holds exactly this text, so
            // callers can tell a change from none.
            if (File.Exists(p) && File.ReadAllText(p, Encoding.Unicode) == text) return null;
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, text, Encoding.Unicode);
            // The returned text is a log line with the number of servers written.
            return "serverlist.txt: " + s.Count + " servers";
        }
    }
}
