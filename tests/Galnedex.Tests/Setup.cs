using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Galnedex.Tests {
    static class Setup {
        // Cfg as the program fills it: the test's folder holds Galnedex.exe and asf\ArchiSteamFarm.exe.
        public static void Init() {
            Cfg.Init();
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        }

        public static bool WaitFor(Func<bool> ok, int seconds) {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!ok()) {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(200);
            }
            return true;
        }

        // Entries of a report zip by name, which is then deleted.
        public static Dictionary<string, string> Unzip(string path) {
            var d = new Dictionary<string, string>();
            using (var z = ZipFile.OpenRead(path))
                foreach (var e in z.Entries) using (var r = new StreamReader(e.Open())) d[e.Name] = r.ReadToEnd();
            File.Delete(path);
            return d;
        }
    }
}
