using System.IO;
using System.Linq;

namespace Galnedex {
    internal static class Ui {
        // Writes the panel files embedded in the exe into Cfg.WwwDir, where the engine serves them;
        // files already equal are left alone.
        public static void Sync() {
            var a = typeof(Ui).Assembly;
            foreach (var name in a.GetManifestResourceNames().Where(n => n.StartsWith("www/"))) {
                byte[] data;
                using (var s = a.GetManifestResourceStream(name))
                using (var m = new MemoryStream()) { s.CopyTo(m); data = m.ToArray(); }
                var path = Path.Combine(Cfg.WwwDir, name.Substring(4));
                if (File.Exists(path) && File.ReadAllBytes(path).SequenceEqual(data)) continue;
                Directory.CreateDirectory(Cfg.WwwDir);
                File.WriteAllBytes(path, data);
            }
        }
    }
}
