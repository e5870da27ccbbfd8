using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Galnedex.Tests {
    public class EdgeTests {
        [Fact]
        public void Open_starts_our_window_and_CloseOurs_ends_it() {
            Setup.Init();
            // An msedge.exe where Find looks (LocalApplicationData follows XDG_DATA_HOME on Mono).
            var share = Path.Combine(Path.GetTempPath(), "galnedex-edge");
            var exe = Path.Combine(share, "Microsoft", "Edge", "Application", "msedge.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            File.WriteAllText(exe, "#!/bin/sh\necho $$ \"$@\" > \"$0.args\"\nexec sleep 60\n");
            File.Delete(exe + ".args");
            Process.Start("chmod", "+x " + exe).WaitForExit();
            var before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", share);
            try {
                Assert.Equal(exe, Edge.Find());
                Edge.Open("http://127.0.0.1:12424/#k=abc");
                Assert.True(Setup.WaitFor(() => File.Exists(exe + ".args") && File.ReadAllText(exe + ".args").Contains("--app="), 10));
                var args = File.ReadAllText(exe + ".args").Split(' ');
                Assert.Equal("--app=http://127.0.0.1:12424/#k=abc", args[1]);
                var window = Process.GetProcessById(int.Parse(args[0]));
                Edge.CloseOurs();
                Assert.True(window.WaitForExit(10000));
            } finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", before); }
        }
    }
}
