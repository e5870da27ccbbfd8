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
            TrayApp app = null;
            var ui = new Thread(() => { app = new TrayApp(false, null); Application.Run(app); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            try {
                Assert.True(Setup.WaitFor(() => File.Exists(estado), 60));
                Assert.Equal(true, Json.Get(Json.Obj(File.ReadAllText(estado)), "asfRunning"));
                Assert.True(File.Exists(Path.Combine(Cfg.WwwDir, "index.html")));

                // What the panel's button does: clear galnedex.informe, a new value under galnedex.req, then wait for galnedex.informe.
                var panel = new Asf { Key = Json.Obj(File.ReadAllText(Path.Combine(Cfg.Home, "config", "ASF.json")))["IPCPassword"] as string };
                panel.Api("POST", "/Api/Storage/galnedex.informe", "{}");
                panel.Api("POST", "/Api/Storage/galnedex.req", "{\"informe\":\"" + DateTime.Now.Ticks + "\"}");
                string file = null;
                Assert.True(Setup.WaitFor(() => (file = Json.Get(Json.Obj(panel.Api("GET", "/Api/Storage/galnedex.informe", null)), "Result", "file") as string) != null, 60));
                Setup.Unzip(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), file));
            } finally {
                app.Quit();
                Assert.True(ui.Join(30000));
            }
            Assert.False(new Asf().PortTakenByOther());
        }
    }
}
