/*
 * xUnit tests against a local HTTP server started once for the whole class. Its manifest names a
 * game, a client, a login URL, one server on a free local port, one delete and two files. Most
 * tests build their own temp folder and point Program.Root at it. Program, L and ServerLink keep
 * static state, so parallel runs are turned off at assembly level.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using IxlaNix;
using IxlaNix.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Tests
{
    /// <summary>
    /// The test output folder. elementclient.exe and IxlaNix.exe are copied from it, so both must
    /// be built there.
    /// </summary>
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Static fields start in textual order, so GamePort exists before Url's head uses it, and Site
    /// before Serve fills it.
    /// </summary>
    static readonly int GamePort = FreePort();
    static readonly string Site = Folder();
    /// <summary>
    /// The served files are a.txt with "new" and b.txt with "same", which the update test compares
    /// with local copies.
    /// </summary>
    static readonly string Url = Serve(Site, GamePort, Data("serial|5\ngame|element/elementclient.exe\nclient|1.5.5|{0}client.zip|1610612736\nauth|{0}login\nserver|Test|127.0.0.1|" + GamePort + "\ndelete|element/old.txt",
        "element/a.txt", "new", "element/b.txt", "same"));

    static int FreePort()
    {
        System.Net.Sockets.TcpListener l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        // Port 0 lets the system choose a free port. The listener is stopped right away so the
        // caller can bind that port.
        int p = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    static string Folder(params string[] files)
    {
        string d = Path.Combine(Path.GetTempPath(), "ixlanix-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        // Arguments come in pairs: relative path, then text content.
        for (int i = 0; i < files.Length; i += 2)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(d, files[i])));
            File.WriteAllText(Path.Combine(d, files[i]), files[i + 1]);
        }
        return d;
    }

    // a data folder for the stand-in server: this head ({0} stands for the site's url) and these game files
    static string Data(string head, params string[] files)
    {
        List<string> data = new List<string>(files);
        // Game files go under files/, where Server.Make looks for them. Head, news and one account
        // line, demo|secret, are added next to them.
        for (int i = 0; i < data.Count; i += 2) data[i] = "files/" + data[i];
        data.AddRange(new string[] { "head.txt", head, "news.txt", "## Новость|01.12.2026\nТекст", "accounts.txt", "demo|secret" });
        return Folder(data.ToArray());
    }

    static string Serve(string site, int gamePort, string data)
    {
        string url = "http://127.0.0.1:" + FreePort() + "/", head = Path.Combine(data, "head.txt");
        // The head is rewritten in place, with {0} replaced by the URL, before the server builds
        // and signs the manifest, so the signed text holds real URLs.
        File.WriteAllText(head, string.Format(File.ReadAllText(head), url));
        Server.Start(data, site, new Uri(url).Port, gamePort);
        return url;
    }

    static Updater NewUpdater(string root, string url)
    {
        Program.Root = root;
        // Status and Progress do nothing and Cancelled is always false. BaseUrl points the run
        // straight at the site.
        return new Updater { BaseUrl = url, Status = delegate { }, Progress = delegate { }, Cancelled = delegate { return false; } };
    }

    [Fact]
    public void UpdateReplacesChangedFilesKeepsUnchangedDeletesAndWritesServersAndNews()
    {
        // a.txt differs from the served content, b.txt matches it, and old.txt is in the
        // manifest's delete line.
        string root = Folder("element/elementclient.exe", "x", "element/a.txt", "old", "element/b.txt", "same", "element/old.txt", "x");
        DateTime stamp = new DateTime(2020, 1, 1);
        // A fixed write time on b.txt lets the test show later that the unchanged file was not
        // rewritten.
        File.SetLastWriteTimeUtc(Path.Combine(root, "element/b.txt"), stamp);
        Updater u = NewUpdater(root, Url);
        u.Run();
        Assert.Equal("new", File.ReadAllText(Path.Combine(root, "element/a.txt")));
        Assert.Equal(stamp, File.GetLastWriteTimeUtc(Path.Combine(root, "element/b.txt")));
        Assert.False(File.Exists(Path.Combine(root, "element/old.txt")));
        Assert.Equal("Test\t127.0.0.1:" + GamePort + "\r\n", File.ReadAllText(Path.Combine(root, "element/userdata/server/serverlist.txt"), Encoding.Unicode));
        // A second Apply finds the file already current and returns null.
        Assert.Null(ServerLink.Apply(root));
        Assert.Equal(new string[] { "Новость", "01.12.2026", "Текст" }, u.News[0]);
        Assert.True(File.Exists(Path.Combine(root, "IxlaNix.manifest")));
    }

    [Fact]
    public void UpdateStopsOnABadSignatureAndTakesNothingFromTheManifest()
    {
        Directory.CreateDirectory(Path.Combine(Site, "bad"));
        // Appending a line after signing breaks the signature, and the added delete would remove
        // the game executable if the list were acted on.
        File.WriteAllText(Path.Combine(Site, "bad/manifest.txt"), File.ReadAllText(Path.Combine(Site, "manifest.txt")) + "delete|element/elementclient.exe\n");
        File.Copy(Path.Combine(Site, "manifest.sig"), Path.Combine(Site, "bad/manifest.sig"), true);
        string root = Folder("element/elementclient.exe", "x");
        UpdateException ex = Assert.Throws<UpdateException>(delegate { NewUpdater(root, Url + "bad/").Run(); });
        Assert.Equal("Подпись списка обновлений неверна — обновление отменено", ex.Message);
        // No cached manifest was written, so nothing from the rejected list was kept.
        Assert.False(File.Exists(Path.Combine(root, "IxlaNix.manifest")));
    }

    [Fact]
    public void UpdateWithoutTheGameExeNeedsTheClientAndDownloadsNothing()
    {
        string root = Folder();
        Updater u = NewUpdater(root, Url);
        u.Run();
        Assert.True(u.NeedClient);
        // {0} in the client line was replaced by the site URL.
        Assert.Equal(Url + "client.zip", Program.ClientUrl);
        Assert.False(File.Exists(Path.Combine(root, "element/a.txt")));
    }

    [Fact]
    public void LoginGivesATokenForAGoodPairAndTheServersMessageForAWrongOne()
    {
        string token;
        Assert.Null(Auth.Login(Url + "login", "demo", "secret", out token));
        // The server's token is a GUID in N format: 32 lowercase hex digits.
        Assert.Matches("^[0-9a-f]{32}$", token);
        Assert.Equal("Неверный логин или пароль", Auth.Login(Url + "login", "demo", "wrong", out token));
        Assert.Null(token);
    }

    [Fact]
    public void PingMonitorReportsAnOpenPortAndPingRepliesThenAClosedPort()
    {
        // First the port the game listener accepts on, then a port just freed that nothing listens
        // on.
        foreach (int port in new int[] { GamePort, FreePort() })
        {
            ServerLink.Remember(Manifest.Parse("server|Test|127.0.0.1|" + port));
            List<ChatLine> lines = new List<ChatLine>();
            PingMonitor p = new PingMonitor();
            p.Line = delegate(ChatLine l) { lock (lines) lines.Add(l); };
            p.Start();
            // Polls up to 100 times at 100 ms, about ten seconds, for the first reply.
            for (int i = 0; i < 100 && p.Received == 0; i++) Thread.Sleep(100);
            p.Stop();
            Assert.True(p.Received > 0 && p.Last >= 0 && p.Avg >= 0);
            // Tone 1 is the green success line and tone 2 the red one.
            lock (lines) Assert.Contains(lines, l => port == GamePort ? l.Tone == 1 && l.Text == "Сервер открыт, вход в игру доступен" : l.Tone == 2 && l.Text.Contains(port + " закрыт"));
        }
    }

    [Fact]
    public void PlayLogsInThenStartsTheGameWithTheToken()
    {
        string root = Folder();
        Directory.CreateDirectory(Path.Combine(root, "element"));
        // The assertion below expects this program, copied from the build output, to write its
        // arguments to args.txt next to itself.
        File.Copy(Path.Combine(Bin, "elementclient.exe"), Path.Combine(root, "element/elementclient.exe"));
        Program.Root = root;
        Program.GameExe = "element/elementclient.exe";
        Program.AuthUrl = Url + "login";
        MainForm f = new MainForm();
        f.LoginBox.Text = "demo";
        // Without the password, login fails and Play shows the server's message without starting
        // anything.
        f.Play();
        Assert.Equal("Неверный логин или пароль", f.StatusText);
        f.PassBox.Text = "secret";
        f.Play();
        string args = Path.Combine(root, "element/args.txt");
        for (int i = 0; i < 100 && !File.Exists(args); i++) Thread.Sleep(100);
        // The file should hold demo, a space, a 32-digit hex token and a newline.
        Assert.Matches("^demo [0-9a-f]{32}\n$", File.ReadAllText(args));
        // the running game blocks an update that has files to replace
        Assert.Contains("Закройте игру", Assert.Throws<UpdateException>(delegate { NewUpdater(root, Url).Run(); }).Message);
        // Kills every process with the game's name so it does not block later tests.
        foreach (Process p in Process.GetProcessesByName(Program.GameProcessName)) p.Kill();
    }

    [Fact]
    public void TheLauncherStartsUpdatesItselfAndStartsTheNewLauncher()
    {
        // the "new launcher" served only leaves a file "started" beside itself
        string root = Folder(), data = Data("", "IxlaNix.exe", ""), built = Path.Combine(data, "files/IxlaNix.exe");
        // Compiles the small program over files/IxlaNix.exe in the data folder, so it also becomes
        // a file line of the served manifest.
        new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(new System.CodeDom.Compiler.CompilerParameters { GenerateExecutable = true, OutputAssembly = built },
            "class P { static void Main() { System.IO.File.WriteAllText(System.AppDomain.CurrentDomain.BaseDirectory + \"started\", \"\"); } }");
        byte[] exe = File.ReadAllBytes(built);
        // The head becomes a single launcher line carrying the compiled program's hash and size,
        // with no game line.
        File.WriteAllText(Path.Combine(data, "head.txt"), "launcher|3.4.1|" + Crypto.Sha256File(built, delegate { }) + "|" + exe.Length);
        string url = Serve(Folder(), FreePort(), data);
        // The first update URL points at port 1 on loopback, ahead of the served site's URL.
        File.WriteAllText(Path.Combine(root, "IxlaNix.exe.config"), "<configuration><appSettings><add key=\"UpdateUrls\" value=\"http://127.0.0.1:1/ " + url + "\"/></appSettings></configuration>");
        File.Copy(Path.Combine(Bin, "IxlaNix.exe"), Path.Combine(root, "IxlaNix.exe"));
        // Runs the copied launcher under mono and waits up to 60 seconds for it to exit.
        Assert.True(Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(root, "IxlaNix.exe") + "\"") { UseShellExecute = false }).WaitForExit(60000));
        for (int i = 0; i < 100 && !File.Exists(Path.Combine(root, "started")); i++) Thread.Sleep(100);
        // The launcher file now holds the compiled bytes, the previous one remains as
        // IxlaNix.exe.old, and the started file shows the new one ran.
        Assert.Equal(exe, File.ReadAllBytes(Path.Combine(root, "IxlaNix.exe")));
        Assert.True(File.Exists(Path.Combine(root, "IxlaNix.exe.old")) && File.Exists(Path.Combine(root, "started")));
    }

    [Fact]
    public void ManifestParseReadsEveryKindOfLineAndDefaultsAFilesUrlToItsPath()
    {
        // The \r\n after the first line checks that carriage returns are dropped, and the unknown
        // line must be ignored.
        Manifest m = Manifest.Parse("serial|17\r\ngame|element/elementclient.exe\nclient|1.5.5|http://h/c.zip|1610612736\nlauncher|3.4.1|abc|42\nauth|http://h/login\nserver|S|h|29000\n"
            + "file|element/a.txt|3|aa\nfile|element/b c.txt|4|bb|b.txt\ndelete|element/old.txt\nunknown|x\n");
        Assert.Equal(17, m.Serial);
        Assert.Equal("element/elementclient.exe", m.GameExe);
        Assert.Equal(new object[] { "1.5.5", "http://h/c.zip", 1610612736L, "3.4.1", "abc", 42L, "http://h/login" },
            new object[] { m.ClientVersion, m.ClientUrl, m.ClientSize, m.LauncherVersion, m.LauncherSha, m.LauncherSize, m.AuthUrl });
        Assert.Equal(new string[] { "S", "h", "29000" }, m.Servers[0]);
        Assert.Equal(2, m.Files.Count);
        Assert.Equal("element/a.txt", m.Files[0].Url);
        Assert.Equal("b.txt", m.Files[1].Url);
        // The path "element/b c.txt" keeps its space, and the size comes from the third field.
        Assert.Equal(4, m.Files[1].Size);
        Assert.Equal(new string[] { "element/old.txt" }, m.Deletes);
    }

    [Fact]
    public void HashCacheKeepsAShaOnlyWhileSizeAndWriteTimeMatch()
    {
        string d = Folder("f.txt", "abc");
        string cache = Path.Combine(d, "IxlaNix.cache"), f = Path.Combine(d, "f.txt");
        HashCache c = new HashCache(cache);
        c.Put("f.txt", new FileInfo(f), "sha1");
        c.Save();
        // A new instance reads the saved file, so this checks the round trip through disk.
        Assert.Equal("sha1", new HashCache(cache).Get("f.txt", new FileInfo(f)));
        File.SetLastWriteTimeUtc(f, new DateTime(2020, 1, 1));
        // Changing only the write time invalidates the saved entry.
        Assert.Null(new HashCache(cache).Get("f.txt", new FileInfo(f)));
        c.Put("f.txt", new FileInfo(f), "sha2");
        File.AppendAllText(f, "d");
        File.SetLastWriteTimeUtc(f, new DateTime(2020, 1, 1));
        // Same write time but a size one byte larger than at Put also misses.
        Assert.Null(c.Get("f.txt", new FileInfo(f)));
        c.Remove("f.txt");
        c.Save();
        // Remove followed by Save drops the entry from disk too.
        Assert.Null(new HashCache(cache).Get("f.txt", new FileInfo(f)));
    }

    [Fact]
    public void TranslationComesFromTheLangFileWhenItHasTheString()
    {
        Program.Root = Folder();
        // Clears the loaded table so that T reads from the new root.
        L.Table = null;
        // With no lang file, the string comes back unchanged.
        Assert.Equal("Играть", L.T("Играть"));
        Program.Root = Folder("IxlaNix.lang", "Играть|Play\nno separator\n");
        L.Table = null;
        // The line without a separator is skipped, and a string missing from the file falls back
        // to itself.
        Assert.Equal("Play", L.T("Играть"));
        Assert.Equal("Проверка", L.T("Проверка"));
        // Reset so later tests load their own table.
        L.Table = null;
    }
}
