using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace Galnedex {
    /// <summary>
    /// Reads the release description at Cfg.UpdateUrl ({"version", "url", "sha256"}) and puts a newer
    /// exe in place of ours; the old one becomes Galnedex.old.exe, which Boot deletes.
    /// </summary>
    internal class Updater {
        private readonly Action<string> toast;
        private readonly Action<bool> restart;
        private readonly object gate = new object();
        public string LastCheck, LastResult, Available;

        public Updater(Action<string> toast, Action<bool> restart) { this.toast = toast; this.restart = restart; }

        public void Check(bool manual) {
            if (!Monitor.TryEnter(gate)) return;   // one check at a time
            try {
                LastCheck = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                bool swapped = false;
                try {
                    int code;
                    var d = Json.Obj(Http.Get(Cfg.UpdateUrl, 15000, null, out code));
                    if (code != 200) throw new WebException("HTTP " + code);
                    var v = new Version(Convert.ToString(d["version"]));
                    if (v <= Cfg.Version) LastResult = "Galnedex está al día (" + Cfg.Version + ")";
                    else {
                        Available = v.ToString();
                        byte[] exe;
                        using (var wc = new WebClient()) exe = wc.DownloadData(Convert.ToString(d["url"]));
                        string sha;
                        using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(exe)).Replace("-", "");
                        if (!sha.Equals(Convert.ToString(d["sha256"]), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("la descarga de " + v + " no coincide con su sha256");
                        var fresh = Path.Combine(Cfg.AppDir, "Galnedex.new.exe");
                        var old = Path.Combine(Cfg.AppDir, "Galnedex.old.exe");
                        File.WriteAllBytes(fresh, exe);
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(Cfg.ExePath, old);
                        File.Move(fresh, Cfg.ExePath);
                        LastResult = "Mejora " + v + " instalada, reiniciando";
                        swapped = true;
                    }
                } catch (Exception e) { LastResult = "La búsqueda de mejoras ha fallado: " + e.Message; }
                Log.W("update check: " + LastResult);
                if (manual) toast(LastResult);
                if (swapped) restart(true);
            } finally { Monitor.Exit(gate); }
        }
    }
}
