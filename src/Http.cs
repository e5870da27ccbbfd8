using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Galnedex {
    internal static class Http {
        public static string Get(string url, int timeoutMs, IDictionary<string, string> headers, out int code) {
            return Send("GET", url, null, timeoutMs, headers, out code);
        }

        // Gives the body whatever the HTTP status, with the status in code; throws only when no
        // answer comes.
        public static string Send(string method, string url, string body, int timeoutMs, IDictionary<string, string> headers, out int code) {
            var rq = (HttpWebRequest)WebRequest.Create(url);
            rq.Method = method;
            rq.Timeout = rq.ReadWriteTimeout = timeoutMs;
            rq.UserAgent = "Galnedex/" + Cfg.Version;
            if (headers != null) foreach (var h in headers) if (h.Value != null) rq.Headers[h.Key] = h.Value;
            if (method != "GET") {
                var b = Encoding.UTF8.GetBytes(body ?? "");
                rq.ContentType = "application/json";
                using (var s = rq.GetRequestStream()) s.Write(b, 0, b.Length);
            }
            HttpWebResponse rs;
            try { rs = (HttpWebResponse)rq.GetResponse(); } catch (WebException e) when (e.Response != null) { rs = (HttpWebResponse)e.Response; }
            using (rs)
            using (var r = new StreamReader(rs.GetResponseStream(), Encoding.UTF8)) {
                code = (int)rs.StatusCode;
                return r.ReadToEnd();
            }
        }
    }
}
