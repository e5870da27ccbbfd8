using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Galnedex.Tests {
    public class AsfTests {
        public AsfTests() { Setup.Init(); }

        [Fact]
        public void Config_keeps_its_key_and_other_settings() {
            var file = Path.Combine(Cfg.Home, "config", "ASF.json");
            var asf = new Asf();
            asf.WriteConfig();
            File.WriteAllText(file, File.ReadAllText(file).Replace("{", "{\"SteamOwnerID\":7,"));
            var again = new Asf();
            again.WriteConfig();
            Assert.Equal(asf.Key, again.Key);
            Assert.Equal(7, Json.Obj(File.ReadAllText(file))["SteamOwnerID"]);
        }

        [Fact]
        public void Engine_that_ends_by_itself_is_restarted_then_given_up() {
            var asf = new Asf();
            bool gaveUp = false;
            asf.GaveUp += () => gaveUp = true;
            asf.WriteConfig();
            asf.Start();
            try {
                for (int i = 1; i <= 4; i++) {
                    Assert.True(asf.WaitHealthy(60));
                    asf.Api("POST", "/Api/ASF/Exit", null);
                    Assert.True(Setup.WaitFor(() => i < 4 ? asf.Restarts == i : gaveUp, 30));
                }
                Assert.False(asf.WaitHealthy(5));
                Assert.Equal(3, asf.Restarts);
                Assert.NotNull(asf.LastError);
            } finally { asf.Stop(); }
        }

        [Fact]
        public void Port_held_by_another_program_is_seen() {
            var other = new TcpListener(IPAddress.Loopback, Asf.Port);
            other.Start();
            try { Assert.True(new Asf().PortTakenByOther()); } finally { other.Stop(); }
            Assert.False(new Asf().PortTakenByOther());
        }
    }
}
