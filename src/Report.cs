/*
 * Builds a support report and packs it, with the app and engine logs, into a zip on the Desktop.
 * Make gathers system facts, the engine state and a stripped copy of the bot object, then timings
 * of a fixed list of web probes, into one text. It collects known secrets from the engine key and
 * the bot config file. Each file passes through Redact and is checked against those secrets before
 * it is written. Tail caps each log to its last bytes, and Reg and Sha turn failures into "?".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Microsoft.VisualBasic.Devices;

namespace Galnedex {
    internal static class Report {
        // Builds a zip on the Desktop with a redacted report plus the logs.
        // Everything is redacted and then checked again: if any secret survives, the report is aborted.
        public static string Make(Asf asf, Updater up) {
            // Holds the exact strings that Redact replaces and that the write loop checks for
            // afterwards; the engine key is the first entry, and config values are added later.
            var secrets = new List<string>();
            if (asf != null && !string.IsNullOrEmpty(asf.Key)) secrets.Add(asf.Key);

            var sb = new StringBuilder();
            Action<string> line = s => sb.AppendLine(s);

            line("Informe de Galnedex  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
            // Sha gives the first 16 hex characters of the executable's SHA-256, or "?" if the
            // file cannot be read.
            line("Galnedex " + Cfg.Version + "  exe sha256 " + Sha(Cfg.ExePath));
            // Reg gives "?" when a key is missing or cannot be read, and an empty string when only
            // the value is missing.
            line(Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName") + " " +
                 Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion") + (Environment.Is64BitOperatingSystem ? " x64" : " x86") +
                 "  build " + Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild") + "." + Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR"));
            line(".NET Framework release " + Reg(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release"));
            var edge = Edge.Find();
            line("Edge " + (edge == null ? "NO ENCONTRADO" : FileVersionInfo.GetVersionInfo(edge).FileVersion));
            // Removes the Windows user name from the folder path, since the app folder usually
            // sits under the user profile.
            line("Carpeta " + Cfg.AppDir.Replace(Environment.UserName, "<usuario>"));
            try {
                var d = new DriveInfo(Path.GetPathRoot(Cfg.AppDir));
                // Integer division rounds down: 5.9 GiB free prints as 5 GB. A failing drive query
                // leaves this line out.
                line("Disco libre " + d.AvailableFreeSpace / (1024 * 1024 * 1024) + " GB");
            } catch { }
            line("Memoria libre " + new ComputerInfo().AvailablePhysicalMemory / (1024 * 1024) + " MB");
            line("Arranque con Windows " + (Program.AutostartOn() ? "si" : "no"));
            line("");

            line("== ASF ==");
            if (asf != null) {
                line("proceso vivo " + asf.Running + "  reinicios " + asf.Restarts + "  ultimo error " + asf.LastError);
                // This check only runs when the engine is not running; while it is running, the
                // line prints false.
                line("puerto " + Asf.Port + " ocupado por otro: " + (!asf.Running && asf.PortTakenByOther()));
                // Only the first 1500 characters of the reply are kept.
                try { line("asf " + Truncate(asf.Api("GET", "/Api/ASF", null), 1500)); } catch (Exception e) { line("api ASF: " + e.Message); }
                try {
                    var bot = Json.Obj(asf.Api("GET", "/Api/Bot/Galnedex", null));
                    var r = Json.Get(bot, "Result", "Galnedex") as Dictionary<string, object>;
                    if (r == null) { line("bot: no configurado todavia"); }
                    else {
                        // Removes identifying fields from the bot object before it is printed;
                        // removing a key that is not present does nothing.
                        foreach (var k in new[] { "Nickname", "AvatarHash", "SteamID", "s_SteamID", "PublicIP", "WalletBalance", "WalletBalanceDelayed", "QrChallengeURL" }) r.Remove(k);
                        var cfg = r.ContainsKey("BotConfig") ? r["BotConfig"] as Dictionary<string, object> : null;
                        // The config is a nested dictionary inside r, so removing its keys here
                        // also removes them from the Json.Str(r) output below.
                        if (cfg != null) foreach (var k in new[] { "SteamLogin", "SteamPassword", "SteamParentalCode", "SteamTradeToken", "WebProxy", "WebProxyUsername", "WebProxyPassword", "SteamUserPermissions", "MachineName" }) cfg.Remove(k);
                        long flags = r.ContainsKey("AccountFlags") ? Convert.ToInt64(r["AccountFlags"]) : 0;
                        // A missing AccountFlags counts as 0 and prints false; otherwise the
                        // tested bit is shown as true or false, e.g. 4097 gives true.
                        line("cuenta limitada (no da cromos): " + ((flags & 4096L) != 0));
                        line("bot " + Json.Str(r));
                    }
                } catch (Exception e) { line("api bot: " + e.Message); }
            }
            line("");
            line("== Actualizaciones ==");
            if (up != null) line("ultima comprobacion " + up.LastCheck + "  resultado " + up.LastResult + "  disponible " + up.Available);
            line("");
            line("== Red ==");
            string[] probes = { "https://api.steampowered.com/ISteamWebAPIUtil/GetServerInfo/v1/", "https://steamcommunity.com/", "https://store.steampowered.com/", "https://api.github.com/", "https://updates.example/release.json" };
            foreach (var url in probes) {
                var sw = Stopwatch.StartNew();
                try {
                    int code;
                    var body = Http.Get(url, 8000, null, out code);
                    string skew = "";
                    // Only replies that carry a "servertime" field get a clock check; other probes
                    // print just their status and time.
                    var m = Regex.Match(body, "\"servertime\"\\s*:\\s*(\\d+)");
                    if (m.Success) {
                        // Local Unix seconds minus the server's value: a positive result means the
                        // PC clock is ahead, e.g. local 1000 and server 990 gives 10 s.
                        var skewSeconds = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds - long.Parse(m.Groups[1].Value);
                        skew = "  reloj del PC desfasado " + skewSeconds + " s";
                    }
                    line(url + "  HTTP " + code + "  " + sw.ElapsedMilliseconds + " ms" + skew);
                } catch (Exception e) { line(url + "  FALLO " + e.Message + "  " + sw.ElapsedMilliseconds + " ms"); }
            }

            // logs
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmm");
            var desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // The stamp has minute precision, so a second report in the same minute overwrites the
            // first (FileMode.Create).
            var zipPath = Path.Combine(desk, "Galnedex-informe-" + stamp + ".zip");

            // los secretos de la propia cuenta los sabemos de este PC
            try {
                var cfgText = File.ReadAllText(Path.Combine(Cfg.Home, "config", "Galnedex.json"));
                // Reads the login fields straight from the bot config file; values shorter than 3
                // characters are not added, so they are neither replaced nor checked.
                foreach (Match m in Regex.Matches(cfgText, "\"(SteamLogin|SteamPassword|SteamParentalCode|SteamTradeToken)\"\\s*:\\s*\"([^\"]+)\"")) {
                    if (m.Groups[2].Value.Length >= 3) secrets.Add(m.Groups[2].Value);
                }
            } catch { }

            var files = new Dictionary<string, string>();
            files["informe.txt"] = sb.ToString();
            // Tail keeps only the last 400 KB of the app log and 800 KB of the current engine log.
            files["galnedex.log"] = Tail(Path.Combine(Cfg.LogDir, "galnedex.log"), 400 * 1024);
            files["asf-log.txt"] = Tail(Path.Combine(Cfg.Home, "log.txt"), 800 * 1024);
            try {
                // Adds the two most recently written engine logs from the logs folder; if the
                // folder is missing, they are left out.
                var prev = new DirectoryInfo(Path.Combine(Cfg.Home, "logs")).GetFiles("*.txt").OrderByDescending(f => f.LastWriteTimeUtc).Take(2).ToList();
                for (int i = 0; i < prev.Count; i++) files["asf-log-anterior-" + (i + 1) + ".txt"] = Tail(prev[i].FullName, 400 * 1024);
            } catch { }

            try {
                using (var fs = new FileStream(zipPath, FileMode.Create))
                using (var zip = new ZipArchive(fs, ZipArchiveMode.Create)) {
                    foreach (var kv in files) {
                        // Each entry is redacted on its own, just before it is written.
                        var safe = Redact(kv.Value, secrets);
                        // If a secret is still present after redaction, the whole report is aborted
                        // and the partial zip is deleted below.
                        foreach (var s in secrets) if (safe.Contains(s)) throw new InvalidOperationException("redaccion fallida, informe no creado");
                        var e = zip.CreateEntry(kv.Key);
                        using (var w = new StreamWriter(e.Open(), new UTF8Encoding(false))) w.Write(safe);
                    }
                }
            } catch { File.Delete(zipPath); throw; }
            Log.W("report written " + Path.GetFileName(zipPath));
            return zipPath;
        }

        /// <summary>
        /// Replaces the given secrets first and then applies pattern rules for IDs, tokens, IPs,
        /// emails, JSON login fields, key=value credentials and the user profile path.
        /// </summary>
        public static string Redact(string s, List<string> secrets) {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            // Longest first, so a secret that contains another is replaced whole: with "abc" and
            // "abcdef", replacing "abc" first would leave "[secreto]def".
            foreach (var sec in secrets.OrderByDescending(x => x.Length)) {
                if (!string.IsNullOrEmpty(sec)) s = s.Replace(sec, "[secreto]");
            }
            s = Regex.Replace(s, @"\b7656119\d{10}\b", "[steamid]");
            s = Regex.Replace(s, @"eyJ[A-Za-z0-9_\-]{10,}\.[A-Za-z0-9_\-]{10,}\.[A-Za-z0-9_\-]{10,}", "[token]");
            s = Regex.Replace(s, @"\b(?:\d{1,3}\.){3}\d{1,3}\b", m => m.Value.StartsWith("127.") ? m.Value : "[ip]");
            s = Regex.Replace(s, @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}", "[email]");
            // Group 1 keeps the quoted key and colon, so only the value becomes "[secreto]".
            s = Regex.Replace(s, @"(""(?:SteamLogin|SteamPassword|IPCPassword|SteamParentalCode|Nickname|PersonaName)""\s*:\s*)""[^""]*""", "$1\"[secreto]\"");
            // The match ignores case, and $1 keeps the key as written: "Token=abc" becomes
            // "Token=[secreto]".
            s = Regex.Replace(s, @"(?i)(authentication|password|token)=\S+", "$1=[secreto]");
            if (!string.IsNullOrEmpty(Environment.UserName))
                s = Regex.Replace(s, @"(?i)\\Users\\" + Regex.Escape(Environment.UserName), @"\Users\<usuario>");
            return s;
        }
        static string Truncate(string s, int max) { return s.Length <= max ? s : s.Substring(0, max); }

        static string Sha(string p) { try { using (var h = SHA256.Create()) using (var f = File.OpenRead(p)) return BitConverter.ToString(h.ComputeHash(f)).Replace("-", "").ToLowerInvariant().Substring(0, 16); } catch { return "?"; } }
        static string Reg(string key, string val) { try { using (var k = Registry.LocalMachine.OpenSubKey(key)) return k == null ? "?" : Convert.ToString(k.GetValue(val)); } catch { return "?"; } }

        /// <summary>
        /// Returns the last max bytes of a file, or a placeholder naming the exception type, so a
        /// missing log still gets a zip entry.
        /// </summary>
        static string Tail(string path, int max) {
            try {
                // Sharing ReadWrite and Delete lets it read logs that another process still has
                // open for writing.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                    long start = Math.Max(0, fs.Length - max);
                    fs.Seek(start, SeekOrigin.Begin);
                    using (var sr = new StreamReader(fs, Encoding.UTF8)) return sr.ReadToEnd();
                }
            } catch (Exception e) { return "(no disponible: " + e.GetType().Name + ")"; }
        }
    }
}
