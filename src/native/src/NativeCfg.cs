using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Beetle.Native {
    public class NativeCfg {
        public static NativeCfg Current = new NativeCfg();
        public bool AutoStart, StartMinimized, TrayOnClose = true, AutoUpdate = true, AllowUnattended, NotifyOnConnect = true;
        public string Alias = "", UnattendedPassword = "";
        public bool RequireConfirm = true, AutoReconnect = true, PreferDirect;
        public int ConnectTimeout = 12, ReconnectInterval = 5, MaxSessions = 4;
        public string DefaultMode = "control", SessionPassword = "";
        public int Quality = 65, Fps = 12, TileSize = 128, KeyframeInterval = 60, MonitorIndex = -1;
        public string ScaleMode = "fit";
        public bool ShowRemoteCursor = true, HideToolbarFullscreen = true, SmoothScaling = true;
        public bool AllowKeyboard = true, AllowMouse = true, BlockLocalInput, MouseSmoothing = true;
        public int WheelStep = 120, DoubleClickMs = 250;
        public string KeyMap = "compatible";
        public string HkFullscreen = "Ctrl+Alt+F", HkScreenshot = "Ctrl+Alt+S", HkRecord = "Ctrl+Alt+R", HkFiles = "Ctrl+Alt+E",
                      HkLock = "Ctrl+Alt+L", HkClose = "Ctrl+Alt+Q", HkMonitor = "Ctrl+Alt+M";
        public bool Encrypt = true, SameAccountOnly, AllowFile = true, AllowClipboard = true, AllowLock = true, AllowRecord = true, LogActions = true;
        public string AccessPassword = "", FileRoot = "";
        public string ServerHost = "www.garrorix.example", BridgeKey = "";
        public int ServerPort = 21130, TunnelPort = 80, WebAdminPort = 21121, Keepalive = 20, BandwidthKbps = 0;
        public bool UseTlsToSite;

        private static readonly object logLock = new object();
        public static string SaveDir { get { var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Beetle", "native"); Directory.CreateDirectory(d); return d; } }
        private static string FilePath { get { return Path.Combine(SaveDir, "native-settings.ini"); } }
        private static FieldInfo[] Fields { get { return typeof(NativeCfg).GetFields(BindingFlags.Public | BindingFlags.Instance); } }

        public static void Load() {
            var c = new NativeCfg(); var d = ReadIni(FilePath);
            foreach (var f in Fields)
                if (d.ContainsKey(f.Name)) try { f.SetValue(c, Convert.ChangeType(d[f.Name], f.FieldType, CultureInfo.InvariantCulture)); } catch { }
            Current = c;
        }

        public static void Save() {
            WriteIni(FilePath, Fields.Select(f => f.Name + "=" + Convert.ToString(f.GetValue(Current), CultureInfo.InvariantCulture)));
            try {
                using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) {
                    if (Current.AutoStart) k.SetValue("Beetle", "\"" + Application.ExecutablePath + "\""); else k.DeleteValue("Beetle", false);
                }
            } catch { }
        }

        public static void Log(string action, string detail) {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + action + "\t" + (detail ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ') + "\n";
            lock (logLock) try { File.AppendAllText(Path.Combine(SaveDir, "native-" + DateTime.Now.ToString("yyyyMMdd") + ".log"), line, Encoding.UTF8); } catch { }
        }

        public static Dictionary<string, string> ReadIni(string path) {
            var d = new Dictionary<string, string>();
            if (!File.Exists(path)) return d;
            foreach (var l in File.ReadAllLines(path, Encoding.UTF8)) { int i = l.IndexOf('='); if (i > 0) d[l.Substring(0, i).Trim()] = l.Substring(i + 1); }
            return d;
        }
        public static void WriteIni(string path, IEnumerable<string> lines) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines, Encoding.UTF8);
        }
    }
}
