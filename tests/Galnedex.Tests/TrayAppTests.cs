using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Galnedex.Tests {
    public class TrayAppTests {
        [Fact]
        public void Boots_the_engine_answers_the_panel_and_quits() {
            Setup.Init();
            var estado = Path.Combine(Cfg.WwwDir, "estado.json");
            if (File.Exists(estado)) File.Delete(estado);
            // An earlier run's engine still stores the request that run handled.
            var seed = new Asf();
            seed.WriteConfig();
            seed.Start();
            Assert.True(seed.WaitHealthy(60));
            seed.Api("POST", "/Api/Storage/galnedex.req", "{\"informe\":\"1\"}");
            seed.Api("POST", "/Api/Storage/galnedex.informe", "{}");
            seed.Stop();
            TrayApp app = null;
            var ui = new Thread(() => { app = new TrayApp(false, null); Application.Run(app); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            try {
                Assert.True(Setup.WaitFor(() => File.Exists(estado), 60));
                Assert.Equal(true, Json.Get(Json.Obj(File.ReadAllText(estado)), "asfRunning"));
                Assert.True(File.Exists(Path.Combine(Cfg.WwwDir, "index.html")));

                // What the panel's button does: a new value under galnedex.req, then wait for galnedex.informe.
                var panel = new Asf { Key = Json.Obj(File.ReadAllText(Path.Combine(Cfg.Home, "config", "ASF.json")))["IPCPassword"] as string };
                Func<string> made = () => Json.Get(Json.Obj(panel.Api("GET", "/Api/Storage/galnedex.informe", null)), "Result", "file") as string;
                Assert.False(Setup.WaitFor(() => made() != null, 10));   // none for the stored request
                panel.Api("POST", "/Api/Storage/galnedex.req", "{\"informe\":\"" + DateTime.Now.Ticks + "\"}");
                string file = null;
                Assert.True(Setup.WaitFor(() => (file = made()) != null, 60));
                Setup.Unzip(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), file));
            } finally {
                app.Quit();
                Assert.True(ui.Join(30000));
            }
            Assert.False(new Asf().PortTakenByOther());
        }
    }
}
