using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Beetle.Native;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Beetle.Tests {
    static class H {
        public static void Fresh() {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "beetle-" + Guid.NewGuid().ToString("N")));
            Cfg.DeviceId = Cfg.Token = Cfg.Username = Cfg.RecentPeers = ""; Cfg.Site = "http://127.0.0.1:9";
            NativeCfg.Current = new NativeCfg { ServerHost = "127.0.0.1", ServerPort = 9, TunnelPort = 9, RequireConfirm = false, AutoUpdate = false, TrayOnClose = false };
            NativeCfg.Save(); Cfg.Load();
        }
        public static string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        public static T Get<T>(object o, string field) { return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }
        public static Control Find(Control root, string text) {
            foreach (Control c in root.Controls) { if (c.Text == text) return c; var r = Find(c, text); if (r != null) return r; }
            return null;
        }
        public static object Call(object o, string method, params object[] args) { return o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args); }
        public static void Click(Control root, string text) { ((Button)Find(root, text)).PerformClick(); }
        public static bool Pump(Func<bool> until, int ms = 15000) {
            var sw = Stopwatch.StartNew();
            while (!until() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(20); }
            return until();
        }
    
        public static string Register(string user, string pass = "pw") {
            return Bnp.S(Http.Json(Http.Post(Cfg.Api("auth.php?action=register"), new Dictionary<string, string> { { "username", user }, { "password", pass } })), "token");
        }
        public static ControllerSession Session(string mode, string token = null, string password = "") {
            var cs = new ControllerSession();
            Assert.True(cs.Start("127.0.0.1", NativeCfg.Current.ServerPort, token ?? Cfg.Token, "controller", "555666777", 5), cs.LastError);
            if (!cs.ConnectTarget(Cfg.DeviceId, mode, password, 5)) { cs.Dispose(); throw new Exception(cs.LastError); }
            return cs;
        }
    }

    sealed class Server : IDisposable {
        public readonly int Relay = Port(), Tunnel = Port(), Web = Port();
        public HostService Host;
        private readonly Process p;
        private static int Port() { var l = new TcpListener(System.Net.IPAddress.Loopback, 0); l.Start(); int n = ((System.Net.IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return n; }

        public Server(string user = null) {
            H.Fresh();
            string exe = Directory.GetFiles(Path.Combine(H.Root, "stubs/server/bin"), "GarrorixServer.exe", SearchOption.AllDirectories).OrderBy(File.GetLastWriteTime).Last();
            p = Process.Start(new ProcessStartInfo("mono", exe + " " + Relay + " " + Tunnel + " " + Web) { UseShellExecute = false, RedirectStandardOutput = true });
            p.OutputDataReceived += (s, e) => { }; p.BeginOutputReadLine();
            Cfg.Site = "http://127.0.0.1:" + Web; NativeCfg.Current.ServerPort = Relay; NativeCfg.Current.TunnelPort = Tunnel;
            Assert.True(H.Pump(() => { try { return Http.Get(Cfg.Api("config.php")).Contains("1.0.0"); } catch { return false; } }));
            if (user != null) Cfg.Token = H.Register(user);
            NativeCfg.Save(); Cfg.Save();
        }
        public HostService StartHost() {
            Host = new HostService(); Host.Start();
            Assert.True(H.Pump(() => Host.Online), Host.LastError);
            return Host;
        }
        public void Dispose() { if (Host != null) Host.Dispose(); try { p.Kill(); } catch { } }
    }
}
