using System;
using System.IO;
using System.Linq;
using Beetle.Native;

namespace Beetle {
    public static class Cfg {
        public const string ProductName = "garrorix 远程桌面";
        public static readonly string AppDir = AppDomain.CurrentDomain.BaseDirectory;
        public static string DeviceId = "", Token = "", Username = "", Site = "https://www.garrorix.example", RecentPeers = "";
        private static readonly string[] Keys = { "DeviceId", "Token", "Username", "Site", "RecentPeers" };
        private static string FilePath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Beetle", "beetle.ini"); } }

        public static void Load() {
            var d = NativeCfg.ReadIni(FilePath);
            foreach (var k in Keys) if (d.ContainsKey(k)) typeof(Cfg).GetField(k).SetValue(null, d[k]);
            if (DeviceId.Length != 9 || !DeviceId.All(char.IsDigit)) { DeviceId = new Random().Next(100000000, 1000000000).ToString(); Save(); }
        }
        public static void Save() { NativeCfg.WriteIni(FilePath, Keys.Select(k => k + "=" + typeof(Cfg).GetField(k).GetValue(null))); }
        public static string Api(string p) { return Site + "/api/" + p; }
        public static string Web(string p) { return Site + "/" + p; }
    }
}
