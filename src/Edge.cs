using System;
using System.Diagnostics;
using System.IO;

namespace Galnedex {
    /// <summary>
    /// Our Edge app window. Its process id and start time are kept in a file under Cfg.AppDir, so
    /// that --quit, another process, can close it too.
    /// </summary>
    internal static class Edge {
        static string PidFile { get { return Path.Combine(Cfg.AppDir, "edge.pid"); } }

        public static string Find() {
            foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) }) {
                if (string.IsNullOrEmpty(root)) continue;
                var p = Path.Combine(root, "Microsoft", "Edge", "Application", "msedge.exe");
                if (File.Exists(p)) return p;
            }
            return null;
        }

        public static void Open(string url) {
            var exe = Find();
            if (exe == null) { Log.W("edge not found"); return; }
            var p = Process.Start(new ProcessStartInfo(exe, "--app=" + url + " --user-data-dir=\"" + Path.Combine(Cfg.AppDir, "edge") + "\"") { UseShellExecute = false });
            // A second window of a running Edge ends its launcher at once; the first process stays ours.
            if (Ours() == null) File.WriteAllText(PidFile, p.Id + " " + p.StartTime.Ticks);
        }

        // The recorded process, if it still runs; the start time tells it from a reused id.
        static Process Ours() {
            try {
                var s = File.ReadAllText(PidFile).Split(' ');
                var p = Process.GetProcessById(int.Parse(s[0]));
                return p.StartTime.Ticks.ToString() == s[1] ? p : null;
            } catch { return null; }
        }

        public static void CloseOurs() {
            var p = Ours();
            try { if (p != null) p.Kill(); } catch { }
            try { File.Delete(PidFile); } catch { }
        }
    }
}
