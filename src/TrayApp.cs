/*
 * Runs the tray icon and menu for the app, owns the engine wrapper (Asf) and the Updater, and
 * starts the engine on a pool thread in Boot. Three timers poll stored report requests every 3 s,
 * check for updates after 90 s and then every 6 h, and write a status file every minute.
 * Background work reaches the UI only through Post, which uses the context captured in the
 * constructor. The quitting flag stops polling during shutdown and makes Quit run once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Threading.Timer;

namespace Galnedex {
    internal class TrayApp : ApplicationContext {
        private readonly NotifyIcon icon;
        private readonly Asf asf = new Asf();
        private readonly Updater updater;
        private readonly SynchronizationContext ui;
        private readonly Timer poll;
        private readonly Timer updates;
        private readonly Timer status;
        private readonly ToolStripMenuItem autostartItem;
        /// <summary>
        /// Set by Quit and RestartAfterUpdate; PollRequests stops doing work once it is true.
        /// </summary>
        private bool quitting;
        private string lastInformeReq;   // null until the first poll has read the stored request

        public TrayApp(bool openWindow, string afterUpdate) {
            // The constructor has to run on the UI thread for Current to be the WinForms context;
            // otherwise a new one is created.
            ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            // The updater reports through Toast and calls RestartAfterUpdate when it needs the
            // launcher to restart.
            updater = new Updater(Toast, RestartAfterUpdate);

            icon = new NotifyIcon();
            try { icon.Icon = Icon.ExtractAssociatedIcon(Cfg.ExePath); }
            catch { icon.Icon = SystemIcons.Application; }
            icon.Text = "Galnedex: las abejiwis trabajando";

            var menu = new ContextMenuStrip();
            menu.Items.Add("Abrir Galnedex", null, (s, e) => OpenWindow());
            // Report building and update checks are queued to the thread pool so that a menu click
            // does not freeze the UI thread.
            menu.Items.Add("¿Va todo bien? (informe para Nube)", null, (s, e) => ThreadPool.QueueUserWorkItem(_ => MakeReport(true)));
            menu.Items.Add("Buscar mejoras ahora", null, (s, e) => ThreadPool.QueueUserWorkItem(_ => updater.Check(true)));
            autostartItem = new ToolStripMenuItem("Arrancar al encender el PC", null, (s, e) => ToggleAutostart());
            autostartItem.Checked = Program.AutostartOn();
            menu.Items.Add(autostartItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Cerrar las abejitas", null, (s, e) => Quit());
            icon.ContextMenuStrip = menu;
            icon.DoubleClick += (s, e) => OpenWindow();
            icon.Visible = true;

            // GaveUp may be raised on any thread; Toast posts the balloon to the UI thread.
            asf.GaveUp += () => Toast("Algo no va bien con las abejitas. Abre «¿Va todo bien?» y mándale el informe a Nube.");

            ThreadPool.QueueUserWorkItem(_ => Boot(openWindow, afterUpdate));

            // First poll after 5 s, then every 3 s. Polls are skipped until the engine has a key
            // and is running.
            poll = new Timer(_ => PollRequests(), null, 5000, 3000);
            updates = new Timer(_ => updater.Check(false), null, TimeSpan.FromSeconds(90), TimeSpan.FromHours(6));
            status = new Timer(_ => WriteStatus(), null, 20000, 60000);
        }

        void Boot(bool openWindow, string afterUpdate) {
            try {
                // si nos acabamos de reemplazar a nosotros mismos, borramos el exe viejo
                var old = Path.Combine(Cfg.AppDir, "Galnedex.old.exe");
                // Tries the delete up to 10 times, waiting 500 ms after each failure, which is
                // about 5 s at most while the old process releases the file.
                for (int i = 0; i < 10 && File.Exists(old); i++) { try { File.Delete(old); } catch { Thread.Sleep(500); } }

                Ui.Sync();
                if (!File.Exists(Cfg.AsfExe)) { Toast("Falta el motor de Galnedex. Reinstálala, porfi."); Log.W("asf exe missing"); return; }
                // Checked before writing the config or starting, so another program's listener is
                // not mistaken for the engine.
                if (asf.PortTakenByOther()) {
                    asf.LastError = "puerto " + Asf.Port + " ocupado por otro programa";
                    Log.W(asf.LastError);
                    Toast("Otro programa está usando el puerto de Galnedex. Reinicia el PC y vuelve a abrirla.");
                    return;
                }
                asf.WriteConfig();
                asf.Start();
                // Waits up to 120 s for the engine to report healthy. Startup continues even on
                // failure, so the window and toasts still appear.
                bool ok = asf.WaitHealthy(120);
                Log.W("asf healthy " + ok);
                PollRequests();   // the first poll, before the window can ask for a report
                WriteStatus();
                if (!ok) Toast("Las abejitas tardan en despertar. Si no se abre en un minuto, mira «¿Va todo bien?».");
                if (openWindow) Post(() => OpenWindow());
                if (afterUpdate != null) Toast("Brisa te ha traído una mejora nueva (" + Cfg.Version + ") 🤍");
            } catch (Exception e) {
                Log.W("boot: " + e);
                asf.LastError = e.Message;
            }
        }

        /// <summary>
        /// Asynchronous: the caller does not wait for the action to run.
        /// </summary>
        void Post(Action a) { ui.Post(_ => a(), null); }

        public void OpenWindow() {
            // Without a key, which is the state before the engine has started, the user gets a
            // toast instead of a window.
            if (string.IsNullOrEmpty(asf.Key)) { Toast("Un segundito, las abejitas se están despertando."); return; }
            Edge.Open(asf.Base + "/#k=" + asf.Key);
        }

        void Toast(string text) {
            Post(() => { try { icon.ShowBalloonTip(6000, "Galnedex", text, ToolTipIcon.None); } catch { } });
        }

        /// <summary>
        /// Reads the setting back after writing it, so the checkmark shows the real state even if
        /// the change did not take effect.
        /// </summary>
        void ToggleAutostart() {
            bool on = !Program.AutostartOn();
            Program.SetAutostart(on);
            autostartItem.Checked = Program.AutostartOn();
        }

        void PollRequests() {
            if (quitting || string.IsNullOrEmpty(asf.Key) || !asf.Running) return;
            try {
                var r = Json.Obj(asf.Api("GET", "/Api/Storage/galnedex.req", null));
                var informe = Json.Get(r, "Result", "informe");
                // A missing "informe" value counts as "", which never triggers a report.
                string req = informe == null ? "" : Convert.ToString(informe);
                // The panel requests a report by changing the stored value. Only a new value
                // triggers a report, so the repeating poll does not make one every 3 s. The value
                // found by the first poll was left by an earlier run, which has handled it.
                if (lastInformeReq == null) lastInformeReq = req;
                else if (req != "" && req != lastInformeReq) { lastInformeReq = req; MakeReport(false); }
            } catch { }
        }

        void MakeReport(bool fromTray) {
            string path = null; string err = null;
            // A failed report is recorded as err rather than thrown, so the result below is still
            // posted.
            try { path = Report.Make(asf, updater); } catch (Exception e) { err = e.Message; Log.W("report: " + e.Message); }
            try {
                var o = new Dictionary<string, object>();
                o["file"] = path == null ? "" : Path.GetFileName(path);
                o["error"] = err ?? "";
                o["at"] = DateTime.Now.ToString("HH:mm");
                // Stores the file name, the error and the time on the engine for both success and
                // failure; only the name is sent, not the full path.
                asf.Api("POST", "/Api/Storage/galnedex.informe", Json.Str(o));
            } catch { }
            // Reports requested through the panel get only the stored result; tray requests also
            // open Explorer with the file selected and show a toast.
            if (path != null && fromTray) {
                try { Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
                Toast("Listo: el informe está en tu escritorio. Mándaselo a Nube.");
            }
        }

        void WriteStatus() {
            try {
                var o = new Dictionary<string, object>();
                o["galnedex"] = Cfg.Version.ToString();
                o["asfRunning"] = asf.Running;
                o["asfRestarts"] = asf.Restarts;
                o["asfError"] = asf.LastError;
                o["updateCheck"] = updater.LastCheck;
                o["updateResult"] = updater.LastResult;
                o["autostart"] = Program.AutostartOn();
                o["edge"] = Edge.Find() != null;
                o["at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // The directory is created first so that the write does not fail on a fresh
                // install; the file is written as UTF-8 without a BOM.
                Directory.CreateDirectory(Cfg.WwwDir);
                File.WriteAllText(Path.Combine(Cfg.WwwDir, "estado.json"), Json.Str(o), new System.Text.UTF8Encoding(false));
            } catch { }
        }

        /// <summary>
        /// Sets quitting first so polls stop, and stops the engine before starting the new
        /// instance, then removes the icon and ends the message loop on the UI thread.
        /// </summary>
        void RestartAfterUpdate(bool unused) {
            Log.W("restarting for launcher update");
            quitting = true;
            asf.Stop();
            Process.Start(new ProcessStartInfo(Cfg.ExePath, "--after-update") { UseShellExecute = false });
            Post(() => { icon.Visible = false; ExitThread(); });
        }

        /// <summary>
        /// Hides the icon right away, then stops the engine and closes Edge on a pool thread, and
        /// exits the message loop only after both have finished.
        /// </summary>
        public void Quit() {
            if (quitting) return;
            quitting = true;
            Log.W("quit requested");
            Post(() => { icon.Visible = false; });
            ThreadPool.QueueUserWorkItem(_ => {
                asf.Stop();
                Edge.CloseOurs();
                Post(() => ExitThread());
            });
        }
    }
}
