/*
 * Posts a login and password as JSON to the given URL and extracts a hex token from the reply.
 * Login returns null on success and otherwise an error text, so callers check the return value
 * rather than catching exceptions. Json quotes and escapes each field of the hand-built request
 * body.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace IxlaNix
{
    // вход через сервер входа, получаем токен
    internal static class Auth
    {
        /// <summary>
        /// Success needs both the literal "ok":true and a "token" field of hex digits in the reply;
        /// any other outcome leaves token null and returns a message.
        /// </summary>
        public static string Login(string url, string login, string password, out string token)
        {
            token = null;
            try
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
                r.Method = "POST";
                r.ContentType = "application/json";
                r.UserAgent = "IxlaNix/3.4.0";
                r.Timeout = 15000; r.ReadWriteTimeout = 15000;
                // Each value goes through Json, so a password a"b is sent as "a\"b".
                byte[] body = Encoding.UTF8.GetBytes("{\"login\":" + Json(login) + ",\"password\":" + Json(password) + "}");
                using (Stream s = r.GetRequestStream()) s.Write(body, 0, body.Length);
                using (WebResponse resp = r.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string j = sr.ReadToEnd();
                    Match m = Regex.Match(j, "\"token\"\\s*:\\s*\"([0-9a-fA-F]+)\"");
                    if (j.Contains("\"ok\":true") && m.Success) { token = m.Groups[1].Value; return null; }
                    return L.T("Сервер входа ответил непонятно — попробуйте ещё раз");
                }
            }
            catch (WebException wex)
            {
                // Non-success HTTP statuses arrive as WebException with a Response; a null
                // Response means no HTTP reply came at all, so the exception text is shown instead
                // of a code.
                HttpWebResponse hr = wex.Response as HttpWebResponse;
                if (hr == null) return L.T("Нет связи с сервером входа (") + wex.Message + ")";
                int code = (int)hr.StatusCode; hr.Close();
                if (code == 401) return L.T("Неверный логин или пароль");
                if (code == 429) return L.T("Слишком много попыток входа — подождите минуту");
                if (code == 400) return L.T("Сервер входа не принял запрос");
                return L.T("Сервер входа недоступен (код ") + code + L.T("), попробуйте позже");
            }
            catch (Exception ex) { return L.T("Ошибка входа: ") + ex.Message; }
        }

        static string Json(string s)
        {
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') { sb.Append('\\').Append(c); }
                else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }
}
