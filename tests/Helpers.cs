using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
        public static T Get<T>(object o, string field) { return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }
        public static Control Find(Control root, string text) {
            foreach (Control c in root.Controls) { if (c.Text == text) return c; var r = Find(c, text); if (r != null) return r; }
            return null;
        }
        public static void Click(Control root, string text) { ((Button)Find(root, text)).PerformClick(); }
        public static bool Pump(Func<bool> until, int ms = 15000) {
            var sw = Stopwatch.StartNew();
            while (!until() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(20); }
            return until();
        }
    }
}
