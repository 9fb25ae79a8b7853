/*
 * Holds the launcher's settings as static fields and starts the window. Root is the launcher's own
 * folder, and the game path and other files are combined with it.
 */
using System;
using System.Configuration;
using System.IO;
using System.Windows.Forms;

namespace IxlaNix
{
    // запуск и настройки лаунчера; игра лежит в папке лаунчера
    internal static class Program
    {
        public static string Root = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A relative path that gets combined with Root wherever the game is checked for or
        /// started.
        /// </summary>
        public static string GameExe = "element/elementclient.exe";
        public static string ClientVersion, ClientUrl, AuthUrl;
        public static long ClientSize;

        public static string GameProcessName
        {
            // element/elementclient.exe gives elementclient, the name the tests pass to
            // Process.GetProcessesByName.
            get { return Path.GetFileNameWithoutExtension(GameExe); }
        }

        // зеркала обновлений из IxlaNix.exe.config, через пробел
        public static string[] UpdateUrls()
        {
            // A missing setting gives an empty array, and repeated spaces give no empty entries.
            return (ConfigurationManager.AppSettings["UpdateUrls"] ?? "").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// GameExe changes only when the manifest names a game. AuthUrl and the client fields are
        /// replaced even when the manifest leaves them null.
        /// </summary>
        public static void Apply(Manifest m)
        {
            if (m.GameExe != null) GameExe = m.GameExe;
            AuthUrl = m.AuthUrl;
            ClientVersion = m.ClientVersion; ClientUrl = m.ClientUrl; ClientSize = m.ClientSize;
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on its UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
