// Stand-in for ArchiSteamFarm, the engine that Galnedex runs. It is not the engine and logs into
// nothing: it reads config/ASF.json and config/IPC.config from its folder, listens at the URL
// IPC.config gives, refuses API calls whose Authentication header is not IPCPassword, and serves
// the IPC calls that Galnedex and its panel make, plus static files from www/. It logs to log.txt.
// Like the engine, it keeps what is stored under /Api/Storage across restarts (config/ASF.db).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

static class Program {
    static readonly string dir = AppDomain.CurrentDomain.BaseDirectory;
    static readonly JavaScriptSerializer js = new JavaScriptSerializer();
    static readonly string db = Path.Combine(dir, "config", "ASF.db");
    static readonly Dictionary<string, object> storage = File.Exists(db) ? (Dictionary<string, object>)js.DeserializeObject(File.ReadAllText(db)) : new Dictionary<string, object>();

    static int Main() {
        var asf = (Dictionary<string, object>)js.DeserializeObject(File.ReadAllText(Path.Combine(dir, "config", "ASF.json")));
        var ipc = (Dictionary<string, object>)js.DeserializeObject(File.ReadAllText(Path.Combine(dir, "config", "IPC.config")));
        object url = ipc;
        foreach (var k in new[] { "Kestrel", "Endpoints", "HTTP", "Url" }) url = ((Dictionary<string, object>)url)[k];
        object key;
        asf.TryGetValue("IPCPassword", out key);
        var l = new HttpListener();
        l.Prefixes.Add(((string)url).TrimEnd('/') + "/");
        l.Start();
        Log("listening on " + url);
        while (true) {
            var c = l.GetContext();
            bool exit = false;
            try { exit = Handle(c, key as string); } catch (Exception e) { Log("error " + e.Message); }
            if (exit) { Log("exit requested"); l.Stop(); Environment.Exit(0); }
        }
    }

    static bool Handle(HttpListenerContext c, string key) {
        var path = Uri.UnescapeDataString(c.Request.Url.AbsolutePath);
        var get = c.Request.HttpMethod == "GET";
        Log(c.Request.HttpMethod + " " + path);
        if (!path.StartsWith("/Api/")) {
            var file = Path.Combine(dir, "www", path == "/" ? "index.html" : path.TrimStart('/'));
            if (!File.Exists(file)) Reply(c, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
            else Reply(c, 200, file.EndsWith(".html") ? "text/html; charset=utf-8" : file.EndsWith(".json") ? "application/json" : "application/octet-stream", File.ReadAllBytes(file));
            return false;
        }
        if (string.IsNullOrEmpty(key) || c.Request.Headers["Authentication"] != key) { Send(c, 401, null, "Unauthorized"); return false; }
        string body;
        using (var r = new StreamReader(c.Request.InputStream)) body = r.ReadToEnd();
        var parts = path.Split('/');   // "", "Api", ...
        if (path == "/Api/ASF" && get) {
            var me = System.Diagnostics.Process.GetCurrentProcess();
            Send(c, 200, new Dictionary<string, object> { { "BuildVariant", "stand-in" }, { "ProcessStartTime", me.StartTime.ToString("o") }, { "MemoryUsage", me.WorkingSet64 / 1024 } }, "OK");
        } else if (path == "/Api/ASF/Exit" && !get) {
            Send(c, 200, null, "OK");
            return true;
        } else if (parts.Length == 4 && parts[2] == "Bot" && get) {
            var file = Path.Combine(dir, "config", parts[3] + ".json");
            if (!File.Exists(file)) Send(c, 400, null, "Bot not found: " + parts[3]);
            else Send(c, 200, new Dictionary<string, object> { { parts[3], new Dictionary<string, object> { { "BotName", parts[3] }, { "KeepRunning", false }, { "BotConfig", js.DeserializeObject(File.ReadAllText(file)) } } } }, "OK");
        } else if (parts.Length == 4 && parts[2] == "Storage") {
            object v = null;
            if (get) storage.TryGetValue(parts[3], out v);
            else { storage[parts[3]] = js.DeserializeObject(body); File.WriteAllText(db, js.Serialize(storage)); }
            Send(c, 200, v, "OK");
        } else Send(c, 404, null, "Not found");
        return false;
    }

    static void Send(HttpListenerContext c, int code, object result, string message) {
        var o = new Dictionary<string, object> { { "Result", result }, { "Message", message }, { "Success", code == 200 } };
        Reply(c, code, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(js.Serialize(o)));
    }

    static void Reply(HttpListenerContext c, int code, string type, byte[] data) {
        c.Response.StatusCode = code;
        c.Response.ContentType = type;
        c.Response.ContentLength64 = data.Length;
        c.Response.OutputStream.Write(data, 0, data.Length);
        c.Response.Close();
    }

    static void Log(string s) { File.AppendAllText(Path.Combine(dir, "log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + s + Environment.NewLine); }
}
