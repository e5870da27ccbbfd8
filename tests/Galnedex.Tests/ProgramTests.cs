using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace Galnedex.Tests {
    public class ProgramTests {
        public ProgramTests() { Setup.Init(); }

        [Fact]
        public void Autostart_sets_and_clears_the_Run_value() {
            bool was = Program.AutostartOn();
            try {
                Program.SetAutostart(true);
                Assert.True(Program.AutostartOn());
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    Assert.Equal("\"" + Cfg.ExePath + "\" --tray", k.GetValue("Galnedex"));
                Program.SetAutostart(false);
                Assert.False(Program.AutostartOn());
            } finally { Program.SetAutostart(was); }
        }

        [Fact]
        public void Informe_from_the_command_line_redacts_the_key_in_ASF_json() {
            var config = Path.Combine(Cfg.Home, "config");
            Directory.CreateDirectory(config);
            File.WriteAllText(Path.Combine(config, "ASF.json"), "{\"IPCPassword\":\"clave-de-linea\"}");
            Log.W("panel #k=clave-de-linea");
            var log = Path.Combine(Cfg.LogDir, "galnedex.log");
            Func<int> written = () => File.ReadAllLines(log).Count(l => l.Contains("report written"));
            int before = written();
            var p = Process.Start(new ProcessStartInfo(Cfg.ExePath, "--informe") { UseShellExecute = false });
            try { Assert.True(Setup.WaitFor(() => written() > before, 60)); } finally { try { p.Kill(); } catch { } }   // the message box waits for a click
            var name = File.ReadAllLines(log).Last(l => l.Contains("report written")).Split(' ').Last();
            var e = Setup.Unzip(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name));
            Assert.Contains("#k=[secreto]", e["galnedex.log"]);
            Assert.DoesNotContain("clave-de-linea", string.Concat(e.Values));
        }
    }
}
