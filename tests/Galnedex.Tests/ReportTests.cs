using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Galnedex.Tests {
    public class ReportTests {
        [Fact]
        public void Report_holds_the_logs_and_no_secret() {
            Setup.Init();
            var config = Path.Combine(Cfg.Home, "config");
            var logs = Path.Combine(Cfg.Home, "logs");
            Directory.CreateDirectory(config);
            Directory.CreateDirectory(logs);
            File.WriteAllText(Path.Combine(config, "Galnedex.json"), "{\"SteamLogin\":\"abejita\",\"SteamPassword\":\"miel-secreta\",\"SteamID\":76561198000000001,\"Enabled\":true}");
            for (int i = 1; i <= 3; i++) {
                var f = Path.Combine(logs, "log" + i + ".txt");
                File.WriteAllText(f, "viejo " + i + " abejita");
                File.SetLastWriteTimeUtc(f, DateTime.UtcNow.AddHours(-i));
            }
            var asf = new Asf();
            asf.WriteConfig();
            asf.Start();
            string zip;
            try {
                Assert.True(asf.WaitHealthy(60));
                Log.W("panel " + asf.Base + "/#k=" + asf.Key + " de abejita");
                zip = Report.Make(asf, null);
            } finally {
                asf.Stop();
                File.Delete(Path.Combine(config, "Galnedex.json"));
            }
            var e = Setup.Unzip(zip);
            Assert.Equal(new[] { "asf-log-anterior-1.txt", "asf-log-anterior-2.txt", "asf-log.txt", "galnedex.log", "informe.txt" }, e.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Contains("viejo 2", e["asf-log-anterior-2.txt"]);
            Assert.Contains("/#k=[secreto]", e["galnedex.log"]);
            Assert.Contains("GET /Api/Bot/Galnedex", e["asf-log.txt"]);
            Assert.Contains("bot {\"BotName\":\"Galnedex\"", e["informe.txt"]);
            Assert.DoesNotContain("SteamLogin", e["informe.txt"]);
            foreach (var s in new[] { asf.Key, "abejita", "miel-secreta", "76561198000000001" }) Assert.DoesNotContain(s, string.Concat(e.Values));
        }

        [Fact]
        public void Redact_rules() {
            var text = "clave-larga clave 76561198000000001 eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxMjM0NTY3ODkwIn0.abcdefghijklmnop 127.0.0.1 8.8.8.8 " +
                       "ana@correo.es \"SteamPassword\" : \"x\" token=abc123 C:\\Users\\" + Environment.UserName + "\\x";
            Assert.Equal("[secreto] [secreto] [steamid] [token] 127.0.0.1 [ip] [email] \"SteamPassword\" : \"[secreto]\" token=[secreto] C:\\Users\\<usuario>\\x",
                         Report.Redact(text, new List<string> { "clave", "clave-larga" }));
            Assert.Equal("", Report.Redact(null, new List<string>()));
        }
    }
}
