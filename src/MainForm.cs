/*
 * Draws the whole launcher window itself in OnPaint. Btn entries act as clickable rectangles,
 * hit-tested by mouse position and matched against key names. Loading the form starts an update on
 * a background thread, and the Updater's callbacks and the PingMonitor's lines come back through
 * Ui, which posts to the UI thread and repaints. When a run ends, Done either restarts a launcher
 * that updated itself or re-enables the buttons and starts pinging once. Play logs in when a login
 * URL is set and then starts the game with the login and token as arguments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace IxlaNix
{
    // окно лаунчера: рисует себя само, кнопки — области Btn
    internal class MainForm : Form
    {
        /// <summary>
        /// Back is also the label colour on the filled play button. Gold marks accents, bars and
        /// buttons, and Dim marks disabled buttons and secondary text.
        /// </summary>
        static readonly Color Back = Color.FromArgb(22, 20, 26), Gold = Color.FromArgb(214, 178, 98), Fore = Color.FromArgb(232, 226, 214), Dim = Color.FromArgb(140, 134, 128);
        /// <summary>
        /// Indexed by ChatLine.Tone and by the ping bars: 0 plain text, 1 green, 2 red.
        /// </summary>
        static readonly Color[] Tones = { Fore, Color.FromArgb(120, 200, 120), Color.FromArgb(230, 100, 90) };
        readonly Font title = new Font(Fonts.Family("Cormorant SC", "Georgia"), 26, FontStyle.Bold);
        readonly Font head = new Font(Fonts.Family("Forum", "Georgia"), 13);
        readonly Font text = new Font(Fonts.Family("PT Sans", "Arial"), 9.5f);
        readonly Font bold = new Font(Fonts.Family("PT Sans", "Arial"), 10, FontStyle.Bold);
        /// <summary>
        /// Every Btn made through Add. Painting, mouse hit tests and key handling all walk this
        /// list in order.
        /// </summary>
        readonly List<Btn> btns = new List<Btn>();
        /// <summary>
        /// Kept as fields because StartUpdate and Done change their Enabled and Visible state.
        /// </summary>
        readonly Btn play, check, client;
        internal readonly TextBox LoginBox = new TextBox(), PassBox = new TextBox();
        /// <summary>
        /// Internal so the tests can read StatusText after Play.
        /// </summary>
        internal string StatusText = "", StatusNote = "";
        /// <summary>
        /// The two values from the last Progress callback, drawn as the upper and lower bars.
        /// OnPaint caps each at 1.
        /// </summary>
        double fileDone, allDone;
        /// <summary>
        /// Replaced as a whole when NewsLoaded fires. OnPaint reads items 0, 1 and 2 of every
        /// entry.
        /// </summary>
        List<string[]> news = new List<string[]>();
        /// <summary>
        /// Only changed on the UI thread through Ui, and Done's handler keeps it to seven lines.
        /// </summary>
        readonly List<ChatLine> lines = new List<ChatLine>();
        Updater upd;
        PingMonitor ping;
        /// <summary>
        /// Set on the UI thread when the form closes, and read from the update thread through
        /// Cancelled, hence volatile.
        /// </summary>
        volatile bool closed;
        /// <summary>
        /// Stops a second run from starting while one is in progress. Only the UI thread reads or
        /// writes it.
        /// </summary>
        bool running;

        public MainForm()
        {
            Text = "IxlaNix";
            ClientSize = new Size(900, 560);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            DoubleBuffered = true;
            // KeyPreview lets OnKeyDown see keys such as F4 even while a TextBox has focus.
            KeyPreview = true;
            BackColor = Back;
            // Play stays disabled until Done finds the game executable.
            play = Add(new Btn { R = new Rectangle(676, 470, 200, 56), Text = L.T("Играть"), Kind = "play", Enabled = false, Click = Play });
            check = Add(new Btn { R = new Rectangle(676, 426, 200, 30), Text = L.T("Проверить файлы"), Enabled = false, Click = delegate { StartUpdate(true); } });
            // Hidden until Done sees that the client is needed and a client URL is known. F4 also
            // fires it through OnKeyDown.
            client = Add(new Btn { R = new Rectangle(548, 370, 328, 30), Text = L.T("F4 — скачать клиент"), Key = "F4", Visible = false, Click = delegate { Process.Start(Program.ClientUrl); } });
            // The boxes sit 32 pixels apart, login at y 296 and password at 328, beside the labels
            // OnPaint draws at 299 and 331.
            int y = 296;
            foreach (TextBox tb in new TextBox[] { LoginBox, PassBox })
            {
                tb.SetBounds(630, y, 246, 24);
                tb.BackColor = Color.FromArgb(40, 37, 44); tb.ForeColor = Fore; tb.BorderStyle = BorderStyle.FixedSingle;
                // Done shows them only when a login URL is set.
                tb.Visible = false;
                Controls.Add(tb);
                y += 32;
            }
            PassBox.UseSystemPasswordChar = true;
        }

        Btn Add(Btn b) { btns.Add(b); return b; }

        void Ui(Action a)
        {
            // Posts a and a repaint to the UI thread without waiting. Before the window handle
            // exists, or once the form has closed, the call is dropped, so callbacks from the
            // update or ping threads are not posted then.
            if (IsHandleCreated && !closed) BeginInvoke(new Action(delegate { a(); Invalidate(); }));
        }

        void SetStatus(string s, string note) { StatusText = s; StatusNote = note; Invalidate(); }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The first run on load is a normal check, not a full one.
            StartUpdate(false);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            closed = true;
            // Besides stopping the ping monitor, closing lets the update thread see closed through
            // Cancelled. That thread is a background thread and does not keep the process alive.
            if (ping != null) ping.Stop();
            base.OnFormClosed(e);
        }

        void StartUpdate(bool full)
        {
            if (running) return;
            running = true;
            // Both buttons stay disabled for the whole run, and Done enables them again.
            play.Enabled = check.Enabled = false;
            // one Updater a launch, so its log IxlaNix.log holds every run of this launch
            if (upd == null)
            {
                // The callbacks are wired only once. Cancelled reads closed on the calling thread,
                // while the other callbacks hand their values to the UI thread through Ui.
                upd = new Updater { Cancelled = delegate { return closed; } };
                upd.Status = delegate(string s, string note) { Ui(delegate { SetStatus(s, note); }); };
                upd.Progress = delegate(double f, double all) { Ui(delegate { fileDone = f; allDone = all; }); };
                upd.NewsLoaded = delegate(List<string[]> n) { Ui(delegate { news = n; }); };
            }
            // Reset for each run. FullCheck is true only from the check button, and NeedClient is
            // cleared so a true left over from an earlier run cannot show the client button.
            upd.FullCheck = full; upd.NeedClient = false;
            new Thread(delegate()
            {
                // An exception is logged and shown as the status, and Done still runs, so the
                // buttons come back either way.
                try { upd.Run(); }
                catch (Exception ex) { upd.Log("error: " + ex.Message); Ui(delegate { SetStatus(ex.Message, ""); }); }
                Ui(Done);
            }) { IsBackground = true }.Start();
        }

        void Done()
        {
            running = false;
            // After the launcher has replaced its own executable, the same path starts as a new
            // process, this window closes and the rest is skipped.
            if (upd.SelfUpdated)
            {
                Process.Start(new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = false });
                Close();
                return;
            }
            client.Visible = upd.NeedClient && Program.ClientUrl != null;
            check.Enabled = true;
            // Play depends only on the game file existing, not on whether this run succeeded.
            play.Enabled = File.Exists(Path.Combine(Program.Root, Program.GameExe));
            LoginBox.Visible = PassBox.Visible = Program.AuthUrl != null;
            string host; int port;
            // The monitor is made once per window, after the first run that leaves ServerLink with
            // a server. Later runs keep using it.
            if (ping == null && ServerLink.Target(out host, out port))
            {
                ping = new PingMonitor();
                // Keeps the last seven lines and drops the oldest, which fits the seven 17-pixel
                // rows OnPaint draws from y 100.
                ping.Line = delegate(ChatLine l) { Ui(delegate { lines.Add(l); if (lines.Count > 7) lines.RemoveAt(0); }); };
                ping.Start();
            }
        }

        // вход (если сервер входа задан) и запуск игры из её папки
        internal void Play()
        {
            // Without a login URL the game starts with no arguments.
            string args = "";
            if (Program.AuthUrl != null)
            {
                string token;
                string err = Auth.Login(Program.AuthUrl, LoginBox.Text, PassBox.Text, out token);
                if (err != null) { SetStatus(err, ""); return; }
                // The login goes in double quotes, then a space, then the token. For login demo
                // and token abc this gives "demo" abc.
                args = "\"" + LoginBox.Text + "\" " + token;
            }
            string exe = Path.Combine(Program.Root, Program.GameExe);
            // The game runs in its own folder, so relative paths it opens resolve there.
            Process.Start(new ProcessStartInfo(exe, args) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false });
            SetStatus(L.T("Игра запущена"), "");
        }

        void Press(Btn b)
        {
            // Hidden or disabled buttons ignore both clicks and keys. An exception from the action
            // becomes the status line.
            if (!b.Visible || !b.Enabled) return;
            try { b.Click(); }
            catch (Exception ex) { SetStatus(ex.Message, ""); }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Every move repaints the whole window, so the hover colour follows the pointer.
            foreach (Btn b in btns) b.Hover = b.R.Contains(e.Location);
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            foreach (Btn b in btns) b.Down = b.R.Contains(e.Location);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            foreach (Btn b in btns)
            {
                // A click needs both press and release over the same button, so moving off before
                // letting go cancels it.
                bool click = b.Down && b.R.Contains(e.Location);
                b.Down = false;
                if (click) Press(b);
            }
            Invalidate();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Compares Key with the KeyCode name, so "F4" matches Keys.F4. A button with no Key
            // never matches.
            foreach (Btn b in btns) if (b.Key == e.KeyCode.ToString()) Press(b);
            base.OnKeyDown(e);
        }

        /// <summary>
        /// A negative value shows as a dash. Otherwise 42 gives 42 followed by the translated ms
        /// suffix.
        /// </summary>
        static string Ms(int v) { return v < 0 ? "—" : v + L.T(" мс"); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            using (SolidBrush gold = new SolidBrush(Gold), fore = new SolidBrush(Fore), dim = new SolidBrush(Dim))
            using (Pen line = new Pen(Color.FromArgb(70, 64, 58)))
            {
                g.DrawString("IxlaNix", title, gold, 20, 12);
                g.DrawLine(line, 24, 64, 876, 64);

                // новости: заголовок, дата, текст
                g.DrawString(L.T("Новости"), bold, dim, 24, 76);
                float y = 100;
                foreach (string[] n in news)
                {
                    // No new item starts below y 380. A long text is clipped by its rectangle of
                    // height 400 - y.
                    if (y > 380) break;
                    g.DrawString(n[0], head, gold, 24, y);
                    // The date is right-aligned in the same 500-pixel column as the title.
                    g.DrawString(n[1], text, dim, new RectangleF(24, y + 3, 500, 20), new StringFormat { Alignment = StringAlignment.Far });
                    y += 26;
                    g.DrawString(n[2], text, fore, new RectangleF(24, y, 500, 400 - y));
                    // Moves down by the text's wrapped height at 500 pixels plus a 14-pixel gap.
                    y += g.MeasureString(n[2], text, 500).Height + 14;
                }

                // проверка связи
                g.DrawString(L.T("Связь с сервером"), bold, dim, 548, 76);
                for (int i = 0; i < lines.Count; i++)
                    using (SolidBrush b = new SolidBrush(Tones[lines[i].Tone]))
                        g.DrawString(lines[i].Text, text, b, new RectangleF(548, 100 + i * 17, 328, 17));
                if (ping != null)
                {
                    g.DrawString(L.T("Пинг ") + Ms(ping.Last) + L.T(", в среднем ") + Ms(ping.Avg) + L.T(", потери ") + ping.Loss + "%", text, fore, 548, 222);
                    int[] h;
                    // The history is copied while holding its lock, and the bars are drawn from
                    // that copy.
                    lock (ping.History) h = ping.History.ToArray();
                    // The scale starts at 50 so that small pings don't fill the 36-pixel height,
                    // and a larger value raises it. With values 20 and 100, max is 100 and the
                    // bars are 7 and 36 pixels high.
                    int max = 50;
                    foreach (int v in h) if (v > max) max = v;
                    for (int i = 0; i < h.Length; i++)
                    {
                        // A negative entry draws a full-height red bar. Any other entry is green
                        // and at least 1 pixel high, with bars 4 wide every 5 pixels and bottoms
                        // at y 278.
                        int bh = h[i] < 0 ? 36 : Math.Max(1, h[i] * 36 / max);
                        using (SolidBrush b = new SolidBrush(Tones[h[i] < 0 ? 2 : 1])) g.FillRectangle(b, 548 + i * 5, 278 - bh, 4, bh);
                    }
                }
                if (LoginBox.Visible)
                {
                    g.DrawString(L.T("Логин"), text, dim, 548, 299);
                    g.DrawString(L.T("Пароль"), text, dim, 548, 331);
                }

                // статус, две полосы и кнопки
                g.DrawLine(line, 24, 412, 876, 412);
                g.DrawString(StatusText, bold, fore, new RectangleF(24, 424, 630, 20));
                g.DrawString(StatusNote, text, dim, new RectangleF(24, 446, 630, 34));
                double[] bars = { fileDone, allDone };
                for (int i = 0; i < 2; i++)
                {
                    g.FillRectangle(Brushes.Black, 24, 486 + i * 16, 630, 8);
                    // The width is 630 times the value capped at 1, so 0.25 gives 157 pixels.
                    g.FillRectangle(gold, 24, 486 + i * 16, (int)(630 * Math.Min(1, bars[i])), 8);
                }
                // Bytes are shown in MiB (1048576 is 1024 * 1024) with one decimal, and only once
                // the Updater reports a positive total.
                if (upd != null && upd.DlTotal > 0)
                    g.DrawString((upd.DlDone / 1048576.0).ToString("0.0") + " / " + (upd.DlTotal / 1048576.0).ToString("0.0") + L.T(" МБ"), text, dim, 24, 522);
                foreach (Btn b in btns)
                {
                    if (!b.Visible) continue;
                    // Disabled wins over pressed, pressed over hovered, and hovered over normal.
                    Color c = !b.Enabled ? Dim : b.Down ? Color.FromArgb(170, 138, 70) : b.Hover ? Color.FromArgb(244, 210, 130) : Gold;
                    // Only the play button is filled, with its label in the background colour and
                    // the heading font. Other buttons are outlined and use the text font.
                    bool filled = b.Kind == "play";
                    using (SolidBrush br = new SolidBrush(filled ? Back : c))
                    using (Pen p = new Pen(c))
                    {
                        if (filled) using (SolidBrush f = new SolidBrush(c)) g.FillRectangle(f, b.R);
                        else g.DrawRectangle(p, b.R);
                        g.DrawString(b.Text, filled ? head : text, br, b.R, new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
                    }
                }
            }
        }
    }
}
