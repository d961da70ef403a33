using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Beetle.Native;

namespace Beetle {
    public static class Http {
        public static string Get(string url) {
            using (var w = new WebClient { Encoding = Encoding.UTF8 }) return w.DownloadString(url);
        }
        public static string Post(string url, Dictionary<string, string> form) {
            using (var w = new WebClient { Encoding = Encoding.UTF8 }) {
                w.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded; charset=utf-8";
                return w.UploadString(url, string.Join("&", form.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value ?? ""))));
            }
        }
        public static Dictionary<string, object> Json(string s) { return (Dictionary<string, object>)Bnp.Js.DeserializeObject(s); }
    }

    public static class DeviceReport {
        public static string Post(string token, string id, string alias, bool heartbeat) {
            return Http.Post(Cfg.Api("device.php?action=" + (heartbeat ? "heartbeat" : "report")), new Dictionary<string, string> {
                { "token", token }, { "device_id", id }, { "alias", string.IsNullOrEmpty(alias) ? Machine.Hostname : alias },
                { "hostname", Machine.Hostname }, { "os_version", Machine.OS } });
        }
    }

    public static class Machine {
        public static string Hostname { get { return Environment.MachineName; } }
        public static string OS { get { return Environment.OSVersion.ToString(); } }
    }
}
