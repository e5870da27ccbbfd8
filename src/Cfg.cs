using System;
using System.Configuration;
using System.IO;

namespace Galnedex {
    /// <summary>
    /// Paths and settings. The engine lives in asf\ beside the exe and serves the panel from its www\.
    /// </summary>
    internal static class Cfg {
        public static string ExePath, AppDir, Home, AsfExe, WwwDir, LogDir, UpdateUrl;
        public static Version Version;

        public static void Init() {
            var a = typeof(Cfg).Assembly;
            ExePath = a.Location;
            AppDir = Path.GetDirectoryName(ExePath);
            Home = Path.Combine(AppDir, "asf");
            AsfExe = Path.Combine(Home, "ArchiSteamFarm.exe");
            WwwDir = Path.Combine(Home, "www");
            LogDir = Path.Combine(AppDir, "logs");
            Directory.CreateDirectory(LogDir);
            Version = a.GetName().Version;
            UpdateUrl = ConfigurationManager.AppSettings["UpdateUrl"];
        }
    }
}
