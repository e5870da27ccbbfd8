using System;
using System.IO;

namespace Galnedex {
    internal static class Log {
        static readonly object gate = new object();

        // Appends a timestamped line to galnedex.log; never throws, so logging cannot break a job.
        public static void W(string text) {
            try {
                lock (gate) File.AppendAllText(Path.Combine(Cfg.LogDir, "galnedex.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + text + Environment.NewLine);
            } catch { }
        }
    }
}
