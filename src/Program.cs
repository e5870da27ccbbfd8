/*
 * Starts a single-instance Windows Forms tray application, or runs a report or quit mode instead.
 * A per-user named mutex decides which process owns the tray. Later launches signal that owner
 * through two named auto-reset events, one to show its window and one to quit, and a background
 * thread waits on both. Matching processes by install folder lets the quit mode stop only copies
 * running from the application's own directory. A value under the current user's Run registry key
 * controls starting at login.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Galnedex
{
    static class Program
    {
        static Mutex mutex;

        /// <summary>
        /// Yields only processes whose main module path lies inside Cfg.AppDir. The added separator
        /// stops a sibling folder sharing the same prefix from matching. Processes whose module
        /// path can't be read are skipped.
        /// </summary>
        public static IEnumerable<Process> Ours(string name)
        {
            foreach (var p in Process.GetProcessesByName(name))
            {
                string exe = null;
                try { exe = p.MainModule.FileName; } catch { }
                if (exe != null && exe.StartsWith(Cfg.AppDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) yield return p;
            }
        }

        /// <summary>
        /// Reports autostart as on whenever the Run value exists, whatever it contains. Any
        /// registry error counts as off.
        /// </summary>
        public static bool AutostartOn()
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    return k != null && k.GetValue("Galnedex") != null;
            }
            catch { return false; }
        }

        public static void SetAutostart(bool on)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                // The path is quoted so spaces in it survive. The --tray flag is what Main checks
                // so that a login start doesn't open the window.
                if (on) k.SetValue("Galnedex", "\"" + Cfg.ExePath + "\" --tray");
                else if (k.GetValue("Galnedex") != null) k.DeleteValue("Galnedex");
            }
        }

        [STAThread]
        static int Main(string[] args)
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            Cfg.Init();
            // Flags are lowered into a set, so they match case-insensitively and their order and
            // repeats don't matter.
            var argSet = new HashSet<string>(args.Select(x => x.ToLowerInvariant()));
            var openEv = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\Galnedex-Abrir");
            var quitEv = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\Galnedex-Cerrar");

            /* command-line modes */
            if (argSet.Contains("--informe"))
            {
                string p = null;
                var asf = new Asf();
                // The report still runs if this config file is missing or unreadable; the key then
                // stays null.
                try { var asfConfig = Json.Obj(File.ReadAllText(Path.Combine(Cfg.Home, "config", "ASF.json"))); asf.Key = asfConfig.ContainsKey("IPCPassword") ? Convert.ToString(asfConfig["IPCPassword"]) : null; } catch { }
                try
                {
                    p = Report.Make(asf, null);
                    Process.Start("explorer.exe", "/select,\"" + p + "\"");
                }
                catch (Exception ex) { MessageBox.Show("No he podido crear el informe: " + ex.Message, "Galnedex"); return 1; }
                MessageBox.Show("Listo, el informe está en tu escritorio:" + Environment.NewLine + Path.GetFileName(p) +
                                Environment.NewLine + Environment.NewLine + "Mándaselo a Tolomeo 🤍", "Galnedex");
                return 0;
            }
            if (argSet.Contains("--quit"))
            {
                quitEv.Set();
                int me = Process.GetCurrentProcess().Id;
                // Gives other instances up to 40 × 500 ms = 20 s to exit after the quit event
                // before killing any that remain.
                for (int i = 0; i < 40 && Ours("Galnedex").Any(p => p.Id != me); i++) Thread.Sleep(500);
                foreach (var p in Ours("Galnedex")) if (p.Id != me) { try { p.Kill(); } catch { } }
                foreach (var p in Ours("ArchiSteamFarm")) { try { p.Kill(); } catch { } }
                Edge.CloseOurs();
                return 0;
            }

            // first is true only when this call created the mutex and now holds it.
            mutex = new Mutex(true, "Local\\Galnedex-Abejiwis", out bool first);
            if (!first && argSet.Contains("--after-update"))
            {
                // After an update the old instance may still be closing, so this waits up to 30 s
                // for it to release the mutex. An abandoned mutex also counts as acquired.
                try { first = mutex.WaitOne(30000); } catch (AbandonedMutexException) { first = true; }
            }
            if (!first)
            {
                // A second launch with --tray exits silently instead of asking the running copy to
                // show its window.
                if (!argSet.Contains("--tray")) openEv.Set();
                return 0;
            }

            Log.W("start " + Cfg.Version + " args " + string.Join(" ", args));
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var app = new TrayApp(!argSet.Contains("--tray"), argSet.Contains("--after-update") ? "1" : null);
            new Thread(() =>
            {
                var hs = new WaitHandle[] { openEv, quitEv };
                while (true)
                {
                    // Index 0 is the open event; the quit event breaks the loop and closes the
                    // app.
                    int i = WaitHandle.WaitAny(hs);
                    if (i == 0) app.OpenWindow();   // otra ventana: enseña la nuestra
                    else break;
                }
                app.Quit();
            }) { IsBackground = true }.Start();
            // Blocks until the tray app ends; the static field keeps the mutex referenced until
            // then.
            Application.Run(app);
            Log.W("exit");
            return 0;
        }
    }
}
