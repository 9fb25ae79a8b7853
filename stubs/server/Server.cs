// Stand-in for the update, login and game servers (not the real ones), on 127.0.0.1 only.
// It makes an update site from a data folder (head.txt, news.txt, files/), signs manifest.txt
// with the stand-in key below, serves the site over HTTP, answers POST /login from accounts.txt
// (lines login|password) and listens on the game port.
// Use: server <data> <site> <http port> <game port>
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace IxlaNix.Stubs
{
    public static class Server
    {
        // the private half of the public key in src/Crypto.cs, for this stand-in only
        const string Key = "<RSAKeyValue><Modulus>1yaVsFoauIt1AkVgT/uTVwYxpXr7dOkIib/pC6PIYTbLNVxvdEnlcJXVg2HdbtFqD4ORaJxJ1Ny4Bp0WXz/AJ0cMN9JDwv6b1Fxljc0kS1gGSzne7y3in2aPZD3BgHDC12lYO9bFcyVQDaevypdTcppcqvDkzAEoAIDBXXBm2c3dy6ZilqV2s/Q51K/gP4XLgssLQt5XJCQvMiM9Ykpe92Z/OxEg/r9bE4IRdB/4BA/dP5zgPQIJU46q2kefDXy5CKlLHQmO93ZAemARcYrD5J/PnURZwlCmcfnNqwvqdrZZ2KWjijUiapHlQ9XewvYwLrMiCklan6WWXoKwmmmkpQ==</Modulus><Exponent>AQAB</Exponent><P>5NV+U5+gtbo9qU0ty0TK4azB/cVRKj08voJ+YTNwLQSxkxU8nToO3GTYxyxV7jFmiqM5R+ZwvpSmXnos+ypWFUTKXM5bOBdO3/Ai9/tfpbj5W82euRlca2XfF545fKj5gPtgObe/x7NOnRAhuBk1miTwfEBWAXXP1ZxALiQCpQk=</P><Q>8LE+QMfgvroj7OEpbJd76/xaFFOI6Ry83gk22/Cd/bh3OdWOxrr24ERI2OfgxWERp1oTwisLYkOP/SFhay/ROnEJ3qfvLcVfk+TtYs1r4EXxT6GbmZP3q7bwYDbk9HoYOtb0MbX4jnTtvjyBPVmg2cgSyHN9lHIGNqg0HrQfpb0=</Q><DP>o6ltqDFKp66D20ovrmmNEMqWFAHDgwo5H6gE60/2srvgpOlTaL/VURtvT0QOUUVTqWQD28CccjGuq3OGKDynRJ7mfGm6I+vHpbIB0IogZk5dSaNOGeRhjQ5W+HVZeCcCC5W9xIn+x70eRIb9FsYw6AXzWWpKGNFBy+zsmhN3MME=</DP><DQ>KGJUw6HFv7qTlIci4Cl6jVnF82sgqZw8xDRfk/+HQq7Uskt2rTlpeq96WYpuWC+1OpMOhaGbQ116p0oWgll/jYKx2T3sD43yP2pFujIlS3fwyR+gb+A3ygPjyQDs4Wgq8JRoXH7fuWc9DJIyTQzgxCmhnShjhaisCjempxApzzE=</DQ><InverseQ>NCY5wLcud4ojjhG5sDf1c6jHaJa4c8xkwV2p0wgqq6eiGf+Y0R55z2AHqm9QYwJtPn4nASyt08IGf0brYRnx3K8eXkwHVqwfKrzbyjk4Sh0yOpIijEK0KRRNf0Q7Zs/XzYds0fuCYwozQpPCPqbFE85SHelMVdEee+/Z6xsUcQw=</InverseQ><D>kGyVRRlnIIR02j5p5abyBBPjVbsVeyhHE/jgXnDmPOPESyCurHhCbW4XMqeKNi6bLKjb/kYThbFYUxA2CWBJA9S8jeg2lnnFbytK/II9n9oJ94t0bEf3/ZqiHN8burV3BZTwptKIHsBoWZI7/hnQ6XhXRmSIoa0RBi1oH+opEIDW+DOetaRNYhF0i2CuQFjznKHJHnxYaShk4xWqUhylzobF4P6/Y/zXK39r+78hs8LlMpFXKkYshkgEgg1h03g9SF4/sGZYGGMQq9OzwNkHmuAa1lDi6iKTsM7HaeCMdipl7cWtjen0T38OKwNg/OkgvVNpl/VcRSsrAEyyiKLO4Q==</D></RSAKeyValue>";

        static void Main(string[] a)
        {
            Start(a[0], a[1], int.Parse(a[2]), int.Parse(a[3]));
            Console.WriteLine("serving " + a[1] + " on http://127.0.0.1:" + a[2] + "/, game port " + a[3]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(string data, string site, int httpPort, int gamePort)
        {
            Make(data, site);
            HashSet<string> accounts = new HashSet<string>(File.ReadAllLines(Path.Combine(data, "accounts.txt")));
            TcpListener game = new TcpListener(IPAddress.Loopback, gamePort);
            game.Start();
            new Thread(delegate() { while (true) game.AcceptTcpClient().Close(); }) { IsBackground = true }.Start();
            HttpListener http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + httpPort + "/");
            http.Start();
            new Thread(delegate() { while (true) Answer(http.GetContext(), site, accounts); }) { IsBackground = true }.Start();
        }

        // the site: files/<path>.gz for each game file, manifest.txt (head lines, then a file line each), manifest.sig, news.txt
        public static void Make(string data, string site)
        {
            string files = Path.Combine(data, "files");
            StringBuilder m = new StringBuilder(File.ReadAllText(Path.Combine(data, "head.txt")).TrimEnd() + "\n");
            foreach (string p in Directory.GetFiles(files, "*", SearchOption.AllDirectories))
            {
                string rel = p.Substring(files.Length + 1).Replace('\\', '/');
                byte[] d = File.ReadAllBytes(p);
                string gz = Path.Combine(site, "files", rel + ".gz");
                Directory.CreateDirectory(Path.GetDirectoryName(gz));
                using (FileStream fs = File.Create(gz))
                using (GZipStream z = new GZipStream(fs, CompressionMode.Compress)) z.Write(d, 0, d.Length);
                using (SHA256 h = SHA256.Create()) m.Append("file|" + rel + "|" + d.Length + "|" + BitConverter.ToString(h.ComputeHash(d)).Replace("-", "").ToLower() + "\n");
            }
            byte[] mb = Encoding.UTF8.GetBytes(m.ToString());
            File.WriteAllBytes(Path.Combine(site, "manifest.txt"), mb);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(Key);
                File.WriteAllText(Path.Combine(site, "manifest.sig"), Convert.ToBase64String(rsa.SignData(mb, "SHA256")));
            }
            File.Copy(Path.Combine(data, "news.txt"), Path.Combine(site, "news.txt"), true);
        }

        static void Answer(HttpListenerContext c, string site, HashSet<string> accounts)
        {
            byte[] body = new byte[0];
            try
            {
                string path = Uri.UnescapeDataString(c.Request.Url.AbsolutePath);
                if (c.Request.HttpMethod == "POST" && path == "/login")
                {
                    Dictionary<string, object> j = null;
                    try { j = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd()); }
                    catch (ArgumentException) { }
                    object login, password;
                    if (j == null || !j.TryGetValue("login", out login) || !j.TryGetValue("password", out password)) c.Response.StatusCode = 400;
                    else if (!accounts.Contains(login + "|" + password)) c.Response.StatusCode = 401;
                    else body = Encoding.UTF8.GetBytes("{\"ok\":true,\"token\":\"" + Guid.NewGuid().ToString("N") + "\"}");
                }
                else
                {
                    string f = Path.Combine(site, path.TrimStart('/'));
                    if (File.Exists(f)) body = File.ReadAllBytes(f);
                    else c.Response.StatusCode = 404;
                }
                c.Response.OutputStream.Write(body, 0, body.Length);
            }
            catch (Exception ex) { Console.WriteLine(ex.Message); }
            c.Response.Close();
        }
    }
}
