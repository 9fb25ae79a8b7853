/*
 * Brings the game folder in line with a signed manifest from an update server. Run drives
 * everything: it fetches and verifies the manifest, applies its settings and loads news. It then
 * either replaces the launcher and stops, stops if the game executable is absent, or hashes every
 * listed file, downloads mismatches, deletes listed files and applies server entries. Fetch and
 * Download retry with pauses and throw UpdateException on final failure. Status, Progress and
 * Cancelled are called without null checks, so all three must be set before Run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace IxlaNix
{
    // Загружает с сервера только то, что отличается от игры: проверка по манифесту,
    // скачивание новых файлов со сжатием gzip, проверка SHA-256, замена одного файла.
    internal class Updater
    {
        readonly string root = Program.Root;
        public Action<string, string> Status;
        public Action<double, double> Progress;
        public Func<bool> Cancelled;
        /// <summary>
        /// When set, cached hashes are ignored and every file of matching size is hashed again.
        /// </summary>
        public bool FullCheck;
        /// <summary>
        /// The first mirror that answers in Fetch is pinned here, and Download builds every file
        /// URL from it, so a Fetch must succeed first.
        /// </summary>
        public string BaseUrl;
        public bool SelfUpdated;
        /// <summary>
        /// Byte counts for the whole download pass, updated on every block read.
        /// </summary>
        public long DlDone, DlTotal;
        public Action<List<string[]>> NewsLoaded;
        public List<string[]> News = new List<string[]>();

        public bool NeedClient;

        StreamWriter logw;
        public void Log(string s)
        {
            try
            {
                // The log is opened lazily and overwritten on each run; AutoFlush keeps lines on
                // disk if the process dies, and logging failures are swallowed.
                if (logw == null) { logw = new StreamWriter(Path.Combine(root, "IxlaNix.log"), false, Encoding.UTF8); logw.AutoFlush = true; }
                logw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + s);
            }
            catch { }
        }

        WebClient Client()
        {
            WebClient c = new WebClient();
            c.Headers[HttpRequestHeader.UserAgent] = "IxlaNix/3.4.0";
            c.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            c.Encoding = Encoding.UTF8;
            return c;
        }

        // скачать небольшой файл (несколько зеркал и попыток)
        byte[] Fetch(string rel)
        {
            Exception last = null;
            // A pinned mirror is the only one tried; otherwise each URL from Program.UpdateUrls
            // gets three attempts 700 ms apart, so two mirrors mean up to six requests.
            string[] bases = BaseUrl != null ? new string[] { BaseUrl } : Program.UpdateUrls();
            foreach (string b in bases)
            {
                for (int att = 0; att < 3; att++)
                {
                    try
                    {
                        using (WebClient wc = Client())
                        {
                            // The tick-based query makes every request URL distinct, together with
                            // the no-cache header against cached copies.
                            byte[] d = wc.DownloadData(b + rel + "?t=" + DateTime.UtcNow.Ticks);
                            if (BaseUrl == null) { BaseUrl = b; Log("using " + b); }
                            return d;
                        }
                    }
                    catch (Exception ex) { last = ex; Log("fetch " + b + rel + ": " + ex.Message); System.Threading.Thread.Sleep(700); }
                }
            }
            throw new UpdateException(L.T("Нет связи с сервером обновлений (") + (last != null ? last.Message : "?") + ")");
        }

        // каждый сегмент пути кодируется отдельно
        static string Url(string rel)
        {
            // Escapes each segment but keeps the slashes: "files/a b.gz" becomes "files/a%20b.gz".
            string[] parts = rel.Split('/');
            for (int i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
            return string.Join("/", parts);
        }

        public void Run()
        {
            Log("IxlaNix 3.4.0 in " + root + (FullCheck ? " (full check)" : ""));
            Status(L.T("Соединяемся с сервером обновлений..."), "");
            byte[] manifestBytes = Fetch("manifest.txt");
            string sig = Encoding.ASCII.GetString(Fetch("manifest.sig"));
            // Nothing from the manifest is parsed or used until this check passes.
            if (!Crypto.Verify(manifestBytes, sig))
                throw new UpdateException(L.T("Подпись списка обновлений неверна — обновление отменено"));

            Manifest m = Manifest.Parse(Encoding.UTF8.GetString(manifestBytes));
            Log("manifest serial " + m.Serial + ", " + m.Files.Count + " files" + (m.GameExe != null ? ", game " + m.GameExe : "") + (m.AuthUrl != null ? ", token login" : ""));
            ServerLink.Remember(m);   // адреса серверов из полученного и проверенного списка обновлений
            Program.Apply(m);
            // The raw bytes are stored only after verification and parsing succeeded.
            Manifest.SaveCached(manifestBytes);

            // News is optional; a failure is logged and the update continues.
            try
            {
                ParseNews(Encoding.UTF8.GetString(Fetch("news.txt")));
                if (NewsLoaded != null) NewsLoaded(News);
            }
            catch (Exception ex) { Log("news: " + ex.Message); }

            // Versions compare numerically, so 3.10.0 is newer than 3.4.0; unparsable strings fall
            // back to ordinal comparison.
            if (m.LauncherVersion != null && CompareVersions(m.LauncherVersion, "3.4.0") > 0)
            {
                Status(L.T("Обновляем лаунчер до версии ") + m.LauncherVersion + "...", "");
                string self = Application.ExecutablePath;
                // The new launcher is fully downloaded and checked beside the current one; the
                // running file is then renamed to .old and the new one takes its name. An existing
                // .old is deleted first because File.Move fails if the target exists.
                string tmp = self + ".new";
                Download("files/IxlaNix.exe.gz", tmp, m.LauncherSha, m.LauncherSize, 0, m.LauncherSize);
                string old = self + ".old";
                if (File.Exists(old)) File.Delete(old);
                File.Move(self, old);
                File.Move(tmp, self);
                Log("launcher updated to " + m.LauncherVersion);
                SelfUpdated = true;
                // Game files are not checked in this run; SelfUpdated tells the caller the
                // launcher changed.
                return;
            }

            if (!File.Exists(Path.Combine(root, Program.GameExe)))
            {
                NeedClient = true;
                Log("game exe missing: " + Program.GameExe + " -> need client " + Program.ClientVersion);
                Status(L.T("Для игры нужен клиент Perfect World ") + Program.ClientVersion,
                    Program.ClientUrl != null ? L.T("Скачайте архив (") + Gb(Program.ClientSize) + L.T(", кнопка F4), распакуйте и положите лаунчер в папку игры рядом с папкой element.") : L.T("Положите лаунчер в папку игры (рядом с папкой element)."));
                return;
            }

            HashCache cache = new HashCache(Path.Combine(root, "IxlaNix.cache"));
            // проверка файлов: размер+дата → sha из кэша → полный хеш
            List<ManifestFile> todo = new List<ManifestFile>();
            long checkTotal = 0;
            foreach (ManifestFile f in m.Files) checkTotal += f.Size;
            long ckDone = 0;
            for (int i = 0; i < m.Files.Count; i++)
            {
                ManifestFile f = m.Files[i];
                if (Cancelled()) throw new UpdateException(L.T("Проверка прервана"));
                string p = Path.Combine(root, f.Path.Replace('/', '\\'));
                Status(L.T("Проверка файлов (") + (i + 1) + L.T(" из ") + m.Files.Count + ")...", f.Path);
                FileInfo fi = new FileInfo(p);
                bool ok = false;
                // A size mismatch marks the file for download without hashing it.
                if (fi.Exists && fi.Length == f.Size)
                {
                    string sha = FullCheck ? null : cache.Get(f.Path, fi);
                    if (sha == null)
                    {
                        // baseDone freezes ckDone for the delegate, so overall progress is bytes
                        // of earlier files plus bytes hashed in this one.
                        long baseDone = ckDone;
                        sha = Crypto.Sha256File(p, delegate(long d)
                        {
                            Progress(f.Size > 0 ? (double)d / f.Size : 1, checkTotal > 0 ? (double)(baseDone + d) / checkTotal : 1);
                        });
                        cache.Put(f.Path, fi, sha);
                    }
                    // Hex case is ignored when comparing hashes.
                    ok = string.Equals(sha, f.Sha, StringComparison.OrdinalIgnoreCase);
                }
                ckDone += f.Size;
                Progress(1, checkTotal > 0 ? (double)ckDone / checkTotal : 1);
                if (!ok) todo.Add(f);
            }
            cache.Save();
            Log(todo.Count + " files to download");

            // Checked only when something must be written, so an up-to-date install can be
            // verified while the game runs.
            if (todo.Count > 0 && GameRunning())
                throw new UpdateException(L.T("Закройте игру, чтобы установить обновление (") + todo.Count + L.T(" файл.)"));

            long totalBytes = 0;
            foreach (ManifestFile f in todo) totalBytes += f.Size;
            long done = 0;
            for (int i = 0; i < todo.Count; i++)
            {
                if (Cancelled()) throw new UpdateException(L.T("Загрузка прервана"));
                ManifestFile f = todo[i];
                Status(L.T("Загрузка обновлений (") + (i + 1) + L.T(" из ") + todo.Count + ", " + Mb(totalBytes) + ")...", f.Path);
                string dest = Path.Combine(root, f.Path.Replace('/', '\\'));
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // Data lands in a side file first, so a failed or cancelled download never leaves
                // a half-written target.
                string tmp = dest + ".ellebex-part";
                Download("files/" + f.Url + ".gz", tmp, f.Sha, f.Size, done, totalBytes);
                Replace(tmp, dest);   // замена одного файла без переустановки всего клиента
                cache.Put(f.Path, new FileInfo(dest), f.Sha);
                // Saving after each file keeps finished work recorded if a later file fails.
                cache.Save();
                done += f.Size;
                Log("updated " + f.Path);
            }

            // Only existing files are deleted and dropped from the cache.
            foreach (string d in m.Deletes)
            {
                string p = Path.Combine(root, d.Replace('/', '\\'));
                if (File.Exists(p)) { File.Delete(p); cache.Remove(d); Log("deleted " + d); }
            }
            cache.Save();

            string sl = ServerLink.Apply(root);   // заготовки серверов из проверенного списка
            if (sl != null) Log(sl);

            Progress(1, 1);
            Status(todo.Count > 0 ? L.T("Обновлено файлов: ") + todo.Count + L.T(". Игра готова к запуску!") : L.T("Игра обновлена и готова к запуску!"),
                L.T("Версия обновлений: ") + m.Serial);
        }

        // скачать «<url>.gz», распаковать, сверить размер и sha256
        void Download(string rel, string tmp, string sha, long size, long doneBefore, long total)
        {
            Exception last = null;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    // The first 12 hash characters go into the query, so a changed file gets a new
                    // URL; sha must be at least 12 characters long.
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(BaseUrl + Url(rel) + "?s=" + sha.Substring(0, 12));
                    req.UserAgent = "IxlaNix/3.4.0";
                    req.Timeout = 30000;
                    req.ReadWriteTimeout = 60000;
                    using (WebResponse resp = req.GetResponse())
                    using (Stream rs = resp.GetResponseStream())
                    using (GZipStream gz = new GZipStream(rs, CompressionMode.Decompress))
                    using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                    using (SHA256 hasher = SHA256.Create())
                    {
                        byte[] buf = new byte[1 << 18];
                        int n;
                        long got = 0;
                        while ((n = gz.Read(buf, 0, buf.Length)) > 0)
                        {
                            if (Cancelled()) throw new UpdateException(L.T("Загрузка прервана"));
                            fs.Write(buf, 0, n);
                            // Hashing while writing avoids reading the file back afterwards.
                            hasher.TransformBlock(buf, 0, n, null, 0);
                            got += n;
                            DlDone = doneBefore + got;
                            DlTotal = total;
                            // Aborts as soon as unpacked data exceeds the manifest size instead of
                            // at stream end.
                            if (got > size) throw new IOException(L.T("файл больше ожидаемого"));
                            Progress(size > 0 ? (double)got / size : 1, total > 0 ? (double)(doneBefore + got) / total : 1);
                        }
                        hasher.TransformFinalBlock(buf, 0, 0);
                        // Both exact size and hash must match, or the attempt fails and is
                        // retried.
                        if (got != size) throw new IOException(L.T("размер ") + got + L.T(" вместо ") + size);
                        if (!string.Equals(Crypto.Hex(hasher.Hash), sha, StringComparison.OrdinalIgnoreCase))
                            throw new IOException(L.T("контрольная сумма не совпала"));
                    }
                    return;
                }
                catch (UpdateException) { TryDelete(tmp); throw; }
                catch (Exception ex)
                {
                    // Other failures delete the part file and retry after 1.5 seconds, three
                    // attempts in all.
                    last = ex;
                    TryDelete(tmp);
                    Log("download " + rel + " attempt " + (attempt + 1) + ": " + ex.Message);
                    System.Threading.Thread.Sleep(1500);
                }
            }
            throw new UpdateException(L.T("Не удалось скачать ") + rel + ": " + (last != null ? last.Message : "?"));
        }

        static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }

        void Replace(string tmp, string target)
        {
            // Tries six times (i from 0 to 5), one second apart, since a target held open
            // elsewhere makes the replace throw.
            for (int i = 0; ; i++)
            {
                try
                {
                    // No backup file is kept; the true argument tells File.Replace to ignore
                    // metadata merge errors.
                    if (File.Exists(target)) File.Replace(tmp, target, null, true);
                    else File.Move(tmp, target);
                    return;
                }
                catch (Exception ex)
                {
                    if (i >= 5) throw new UpdateException(L.T("Не удалось заменить ") + target + ": " + ex.Message + L.T(" (закройте игру или запустите лаунчер от имени администратора)"));
                    System.Threading.Thread.Sleep(1000);
                }
            }
        }

        public static bool GameRunning()
        {
            // If the process list cannot be read, the game is treated as not running.
            try { return Process.GetProcessesByName(Program.GameProcessName).Length > 0; }
            catch { return false; }
        }

        static string Mb(long b) { return (b / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + L.T(" МБ"); }
        /// <summary>
        /// Uses a comma as decimal separator: 2684354560 bytes gives "2,5"; zero or less gives a
        /// fixed phrase instead.
        /// </summary>
        public static string Gb(long b) { return b > 0 ? (b / 1073741824.0).ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',') + L.T(" ГБ") : L.T("несколько ГБ"); }

        public static int CompareVersions(string a, string b)
        {
            try { return new Version(a).CompareTo(new Version(b)); }
            catch { return string.CompareOrdinal(a, b); }
        }

        /// <summary>
        /// A line starting with "## " opens an item whose title is the text before the first |, the
        /// rest forming the second field. Following lines form the body up to the next heading. "##
        /// Patch|extra" gives {"Patch", "extra", body}; lines before the first heading are ignored.
        /// </summary>
        void ParseNews(string text)
        {
            List<string[]> list = new List<string[]>();
            string[] cur = null;
            StringBuilder body = new StringBuilder();
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                if (raw.StartsWith("## "))
                {
                    if (cur != null) { cur[2] = body.ToString().Trim(); list.Add(cur); }
                    string[] head = raw.Substring(3).Split(new char[] { '|' }, 2);
                    cur = new string[] { head[0].Trim(), head.Length > 1 ? head[1].Trim() : "", "" };
                    body.Length = 0;
                }
                else if (cur != null) body.AppendLine(raw);
            }
            // The last item has no following heading, so it is closed here.
            if (cur != null) { cur[2] = body.ToString().Trim(); list.Add(cur); }
            // The list is replaced whole rather than merged with earlier news.
            News = list;
        }
    }
}
