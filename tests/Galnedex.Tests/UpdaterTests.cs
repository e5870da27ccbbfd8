using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace Galnedex.Tests {
    public class UpdaterTests : IDisposable {
        readonly string dir = Path.Combine(Path.GetTempPath(), "galnedex-update");
        readonly HttpListener server = new HttpListener();
        readonly string url;
        readonly byte[] fresh = Encoding.ASCII.GetBytes("exe nuevo");
        string release;
        bool restarted;

        public UpdaterTests() {
            Setup.Init();
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            Cfg.AppDir = dir;
            Cfg.ExePath = Path.Combine(dir, "Galnedex.exe");
            File.WriteAllText(Cfg.ExePath, "exe viejo");
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            server.Prefixes.Add(url);
            server.Start();
            new Thread(() => {
                try {
                    while (true) {
                        var c = server.GetContext();
                        var b = c.Request.Url.AbsolutePath.EndsWith(".json") ? Encoding.UTF8.GetBytes(release) : fresh;
                        c.Response.OutputStream.Write(b, 0, b.Length);
                        c.Response.Close();
                    }
                } catch { }
            }) { IsBackground = true }.Start();
            Cfg.UpdateUrl = url + "release.json";
        }

        public void Dispose() { server.Close(); Cfg.Init(); }

        Updater Check(string version, string sha) {
            release = "{\"version\":\"" + version + "\",\"url\":\"" + url + "Galnedex.exe\",\"sha256\":\"" + sha + "\"}";
            var up = new Updater(_ => { }, _ => restarted = true);
            up.Check(true);
            return up;
        }

        static string Sha(byte[] b) { using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(b)).Replace("-", ""); }

        [Fact]
        public void Newer_release_replaces_the_exe_and_restarts() {
            Assert.Equal("99.0", Check("99.0", Sha(fresh)).Available);
            Assert.True(restarted);
            Assert.Equal("exe nuevo", File.ReadAllText(Cfg.ExePath));
            Assert.Equal("exe viejo", File.ReadAllText(Path.Combine(dir, "Galnedex.old.exe")));
        }

        [Fact]
        public void Wrong_hash_replaces_nothing() {
            Assert.Contains("sha256", Check("99.0", Sha(new byte[1])).LastResult);
            Assert.False(restarted);
            Assert.Equal("exe viejo", File.ReadAllText(Cfg.ExePath));
        }

        [Fact]
        public void Current_version_changes_nothing() {
            Assert.Null(Check(Cfg.Version.ToString(), Sha(fresh)).Available);
            Assert.False(restarted);
            Assert.Equal("exe viejo", File.ReadAllText(Cfg.ExePath));
        }
    }
}
