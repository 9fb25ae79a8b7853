/*
 * Runs a background connection check against the game server and reports each result as a ChatLine
 * through the Line callback. A worker thread resolves the host, probes the game port at most once
 * a minute and sends one ICMP ping per second. Sent, Received, Sum and Last feed Loss and Avg, and
 * History keeps recent samples under a lock. Start launches the thread; Stop only sets a flag,
 * which the loop and its sliced sleep check.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace IxlaNix
{
    /// <summary>
    /// Ms stays -1 when a line carries no round-trip time; PingMonitor emits Tone 0, 1 or 2.
    /// </summary>
    internal class ChatLine
    {
        public int Src, Tone;
        public string Text;
        public int Ms = -1;
    }

    // живая проверка связи: пинг, статистика потерь, доступность порта
    internal class PingMonitor
    {
        /// <summary>
        /// World is the last port result: 0 before any probe, 1 open, -1 closed, so the first probe
        /// always emits a message.
        /// </summary>
        public int Sent, Received, Last = -1, Sum, World = 0;
        public readonly List<int> History = new List<int>();
        public Action<ChatLine> Line;
        volatile bool stop;

        public int Loss
        {
            // Rounded percentage of pings without a reply: 10 sent and 7 received gives 30; with
            // nothing sent it is 0.
            get { return Sent != 0 ? (int)Math.Round(100.0 * (Sent - Received) / Sent) : 0; }
        }

        public int Avg
        {
            // Integer mean over successful replies only; Sum 95 over 3 replies gives 31, and -1
            // means no reply yet.
            get { return Received != 0 ? Sum / Received : -1; }
        }

        public void Start()
        {
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public void Stop() { stop = true; }

        void Emit(int tone, string text, int ms)
        {
            if (Line != null) Line(new ChatLine { Src = 0, Tone = tone, Text = text, Ms = ms });
        }

        /// <summary>
        /// Only the latest 60 samples are kept; -1 marks a failed ping.
        /// </summary>
        void Hist(int v) { lock (History) { History.Add(v); if (History.Count > 60) History.RemoveAt(0); } }

        void Loop()
        {
            string host; int port;
            ServerLink.Target(out host, out port);
            byte[] data = Encoding.ASCII.GetBytes("abcdefghijklmnopqrstuvwabcdefghi");
            DateTime nextPort = DateTime.MinValue;
            string lastIp = "";
            int fails = 0;
            while (!stop)
            {
                // Re-resolves on the first pass and after five failed pings in a row, so an
                // address change is picked up.
                if (lastIp.Length == 0 || fails >= 5)
                {
                    string ip = ServerLink.Resolve(host, 3000);
                    if (ip == null)
                    {
                        Emit(2, L.T("Не удалось найти ") + host + L.T(" — проверьте подключение к интернету"), -1);
                        Sleep(5000);
                        continue;
                    }
                    if (ip != lastIp) Emit(0, L.T("Обмен пакетами с ") + host + " [" + ip + "]", -1);
                    lastIp = ip;
                    fails = 0;
                }
                // The probe can block up to three seconds, so it runs at most every 60 seconds and
                // reports only when the open/closed state changes.
                if (DateTime.UtcNow >= nextPort)
                {
                    int state = PortOpen(lastIp, port) ? 1 : -1;
                    if (state != World) Emit(state > 0 ? 1 : 2, state > 0 ? L.T("Сервер открыт, вход в игру доступен") : L.T("Сервер не принимает игроков (порт ") + port + L.T(" закрыт)"), -1);
                    World = state;
                    nextPort = DateTime.UtcNow.AddSeconds(60);
                }
                DateTime t0 = DateTime.UtcNow;
                try
                {
                    using (Ping p = new Ping())
                    {
                        PingReply r = p.Send(lastIp, 2000, data, new PingOptions(128, true));
                        Sent++;
                        if (r.Status == IPStatus.Success)
                        {
                            int ms = (int)r.RoundtripTime;
                            Received++; Sum += ms; Last = ms; fails = 0;
                            Hist(ms);
                            Emit(0, L.T("Ответ от сервера: время=") + (ms < 1 ? "<1" : ms.ToString()) + L.T("мс") + (r.Options != null ? " TTL=" + r.Options.Ttl : ""), ms);
                        }
                        else
                        {
                            Last = -1; fails++; Hist(-1);
                            Emit(2, r.Status == IPStatus.TimedOut ? L.T("Превышен интервал ожидания для запроса") :
                                    r.Status == IPStatus.DestinationHostUnreachable ? L.T("Заданный узел недоступен") : L.T("Ошибка передачи: ") + r.Status, -1);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception counts as a sent but lost ping, so Loss still reflects it.
                    Sent++; Last = -1; fails++; Hist(-1);
                    Emit(2, L.T("Сбой проверки связи: ") + (ex.InnerException ?? ex).Message, -1);
                }
                // Paces the loop to one round per second: a ping taking 300 ms leaves a 700 ms
                // sleep; a slow round starts the next at once.
                int rest = 1000 - (int)(DateTime.UtcNow - t0).TotalMilliseconds;
                if (rest > 0) Sleep(rest);
            }
        }

        void Sleep(int ms)
        {
            // Sleeps in 100 ms slices so Stop takes effect quickly; ms is in effect rounded up to
            // a multiple of 100.
            for (int i = 0; i < ms && !stop; i += 100) Thread.Sleep(100);
        }

        /// <summary>
        /// Open only if a TCP connect completes within three seconds; a timeout or any error gives
        /// false.
        /// </summary>
        static bool PortOpen(string ip, int port)
        {
            try
            {
                using (TcpClient c = new TcpClient())
                {
                    IAsyncResult r = c.BeginConnect(ip, port, null, null);
                    if (!r.AsyncWaitHandle.WaitOne(3000)) return false;
                    c.EndConnect(r);
                    return true;
                }
            }
            catch { return false; }
        }
    }
}
