using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace Galnedex {
    /// <summary>
    /// The engine (ArchiSteamFarm): its config, its process under supervision and its IPC API.
    /// </summary>
    internal class Asf {
        public const int Port = 12424;
        const int MaxRestarts = 3;
        public readonly string Base = "http://127.0.0.1:" + Port;
        public string Key;
        public string LastError;
        public int Restarts;
        public event Action GaveUp;
        private Process proc;
        private volatile bool stopping;

        public bool Running { get { try { return proc != null && !proc.HasExited; } catch { return false; } } }

        // Keeps the IPCPassword already in ASF.json (--informe reads it there), else makes one.
        public void WriteConfig() {
            var dir = Path.Combine(Cfg.Home, "config");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "ASF.json");
            Dictionary<string, object> c = null;
            try { c = Json.Obj(File.ReadAllText(path)); } catch { }
            if (c == null) c = new Dictionary<string, object>();
            Key = Json.Get(c, "IPCPassword") as string;
            if (string.IsNullOrEmpty(Key)) {
                var b = new byte[24];
                using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
                Key = BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
            }
            c["IPCPassword"] = Key;
            c["IPC"] = true;
            c["Headless"] = true;
            File.WriteAllText(path, Json.Str(c));
            File.WriteAllText(Path.Combine(dir, "IPC.config"), "{\"Kestrel\":{\"Endpoints\":{\"HTTP\":{\"Url\":\"" + Base + "\"}}}}");
        }

        public void Start() {
            stopping = false;
            var p = new Process {
                StartInfo = new ProcessStartInfo(Cfg.AsfExe) { WorkingDirectory = Cfg.Home, UseShellExecute = false, CreateNoWindow = true },
                EnableRaisingEvents = true
            };
            p.Exited += (s, e) => Exited(p);
            p.Start();
            proc = p;
            Log.W("asf started pid " + p.Id);
        }

        // An engine that ends without Stop() is started again after a pause, up to MaxRestarts times.
        void Exited(Process p) {
            if (stopping || p != proc) return;
            LastError = "el motor se cerró solo (código " + p.ExitCode + ")";
            Log.W("asf exited " + p.ExitCode + " after " + Restarts + " restarts");
            if (Restarts >= MaxRestarts) { Log.W("asf gave up"); GaveUp?.Invoke(); return; }
            Restarts++;
            Thread.Sleep(3000);
            if (stopping) return;
            try { Start(); } catch (Exception e) { LastError = e.Message; Log.W("asf restart: " + e.Message); }
        }

        public bool WaitHealthy(int seconds) {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            do {
                try { if (true.Equals(Json.Get(Json.Obj(Api("GET", "/Api/ASF", null)), "Success"))) return true; } catch { }
                Thread.Sleep(500);
            } while (DateTime.UtcNow < end);
            return false;
        }

        // Gives the body whatever the status; throws when the engine does not answer.
        public string Api(string method, string path, string body) {
            int code;
            return Http.Send(method, Base + path, body, 10000, new Dictionary<string, string> { { "Authentication", Key } }, out code);
        }

        public bool PortTakenByOther() {
            try {
                using (var c = new TcpClient()) return c.ConnectAsync("127.0.0.1", Port).Wait(1000) && c.Connected;
            } catch { return false; }
        }

        public void Stop() {
            stopping = true;
            var p = proc;
            if (p == null) return;
            try { Api("POST", "/Api/ASF/Exit", null); } catch { }
            try { if (!p.WaitForExit(5000)) p.Kill(); } catch { }
            Log.W("asf stopped");
        }
    }
}
