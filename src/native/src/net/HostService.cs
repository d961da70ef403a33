using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Beetle.Native {
    public class HostService : IDisposable {
        public Action<string> OnStatus, OnLog, OnNotify;
        public Action<List<Dictionary<string, object>>> OnDevices;
        public bool Online;
        public string Transit = "direct", LastError = "";
        public List<Dictionary<string, object>> Devices = new List<Dictionary<string, object>>();
        private volatile Bnp link;
        private volatile bool disposed;
        private readonly Dictionary<int, Session> sessions = new Dictionary<int, Session>();

        private class Session {
            public int S, Quality, Fps, Tile, Keyframe; public string From; public bool Control, Cursor, Streaming; public volatile bool On = true;
            public volatile ScreenGrabber Grabber = new ScreenGrabber();
        }

        public void Start() { new Thread(Loop) { IsBackground = true }.Start(); }

        private void Loop() {
            while (!disposed) {
                var c = NativeCfg.Current; string host = c.ServerHost, token = Cfg.Token; int port = c.ServerPort;
                try {
                    Status("正在连接服务端 " + host + " …");
                    Bnp l;
                    try { l = Bnp.Dial(host, port, c.ConnectTimeout); Transit = "direct"; } catch { l = Bnp.Dial(host, c.TunnelPort, c.ConnectTimeout); Transit = "tunnel"; }
                    link = l;
                    l.Hello("host", token, Cfg.DeviceId, c.Encrypt);
                    l.Send(Bnp.M("t", "register", "alias", c.Alias == "" ? Machine.Hostname : c.Alias, "hostname", Machine.Hostname, "os_version", Machine.OS, "same_account", c.SameAccountOnly));
                    Online = true; LastError = "";
                    Status("被控端已上线 · " + host + (Transit == "tunnel" ? " · 隧道 " + c.TunnelPort : ":" + port));
                    Log("online", host + " / " + Transit);
                    new Thread(() => Watch(l, host, port, token)) { IsBackground = true }.Start();
                    LastError = l.Run(Handle);
                } catch (Exception ex) { LastError = ex.Message; }
                Online = false; link = null; Devices = new List<Dictionary<string, object>>();
                lock (sessions) { foreach (var x in sessions.Values) x.On = false; sessions.Clear(); }
                if (disposed) break;
                Status("被控端离线：" + LastError);
                for (int i = 0; !disposed && !Changed(host, port, token) && (!NativeCfg.Current.AutoReconnect || i < NativeCfg.Current.ReconnectInterval * 10); i++) Thread.Sleep(100);
            }
        }

        private static bool Changed(string host, int port, string token) { return NativeCfg.Current.ServerHost != host || NativeCfg.Current.ServerPort != port || Cfg.Token != token; }

        private void Watch(Bnp l, string host, int port, string token) {
            for (int n = 1; !l.Closed; n++) {
                Thread.Sleep(1000);
                if (Changed(host, port, token)) { Log("reconnect", "服务端地址或账号已修改"); l.Dispose(); return; }
                if (n % Math.Max(1, NativeCfg.Current.Keepalive) == 0) l.Send(Bnp.M("t", "ping"));
            }
        }

        private void Handle(Dictionary<string, object> h, byte[] body) {
            string t = Bnp.S(h, "t");
            if (t == "devices") { Devices = ((object[])h["list"]).Cast<Dictionary<string, object>>().ToList(); if (OnDevices != null) OnDevices(Devices); return; }
            if (t == "incoming") { new Thread(() => Incoming(h)) { IsBackground = true }.Start(); return; }
            Session x; lock (sessions) sessions.TryGetValue(Bnp.I(h, "s"), out x);
            if (x == null) return;
            var c = NativeCfg.Current; var l = link; bool ok;
            if (t == "close") { lock (sessions) sessions.Remove(x.S); x.On = false; Log("close", x.From + " / #" + x.S); }
            else if (t == "start") {
                x.Quality = Bnp.I(h, "quality"); x.Fps = Bnp.I(h, "fps"); x.Tile = Math.Max(16, Bnp.I(h, "tile")); x.Keyframe = Bnp.I(h, "keyframe");
                x.Cursor = Bnp.B(h, "cursor"); x.Grabber = new ScreenGrabber(Bnp.I(h, "monitor"));
                if (!x.Streaming) { x.Streaming = true; new Thread(() => Stream(x, l)) { IsBackground = true }.Start(); }
                Act(x, "开始画面传输");
            } else if (t == "mouse" && x.Control && c.AllowMouse) Mouse(x, h);
            else if (t == "key" && x.Control && c.AllowKeyboard) User32.keybd_event((byte)Bnp.I(h, "vk"), 0, Bnp.B(h, "down") ? 0u : 2u, IntPtr.Zero);
            else if (t == "monitor") {
                int i = Bnp.I(h, "i"); ok = i < ScreenGrabber.Displays().Count;
                if (ok) x.Grabber = new ScreenGrabber(i);
                Reply(x, t, ok, !ok ? "没有显示器 " + (i + 1) : i < 0 ? "全部显示器" : "显示器 " + (i + 1));
            } else if (t == "lock") {
                ok = false; if (c.AllowLock) try { ok = User32.LockWorkStation(); } catch { }
                Reply(x, t, ok, ok ? "对方工作站已锁定" : "对方未允许远程锁定"); Act(x, "锁定 " + ok);
            } else if (t == "record") { Reply(x, t, c.AllowRecord, c.AllowRecord ? "对方允许录屏" : "对方未允许录屏"); Act(x, "录屏 " + c.AllowRecord); }
            else if (t == "clip") {
                string text = Bnp.S(h, "text");
                if (c.AllowClipboard && text != "") OnUi(() => { Clipboard.SetText(text); return true; });
                Reply(x, t, c.AllowClipboard, c.AllowClipboard ? "剪贴板已同步" : "对方未允许剪贴板同步");
            } else if (t.StartsWith("fs.")) { if (x.Control) Files(x, t, h, body); else Reply(x, t, false, "仅查看模式不能管理文件"); }
        }

        private void Stream(Session x, Bnp l) {
            while (x.On && !l.Closed) {
                var t0 = DateTime.Now; var body = new MemoryStream(); var g = x.Grabber; Dictionary<string, object> h;
                using (var bmp = g.Grab(x.Cursor)) h = g.Encode(bmp, x.Quality, x.Tile, x.Keyframe, body);
                if (((List<object>)h["tiles"]).Count > 0) { h["s"] = x.S; l.Send(h, body.ToArray()); }
                double ms = 1000.0 / Math.Max(1, x.Fps);
                if (NativeCfg.Current.BandwidthKbps > 0) ms = Math.Max(ms, body.Length * 8.0 / NativeCfg.Current.BandwidthKbps);
                int wait = (int)(ms - (DateTime.Now - t0).TotalMilliseconds); if (wait > 0) Thread.Sleep(wait);
            }
        }

        private void Mouse(Session x, Dictionary<string, object> h) {
            var b = x.Grabber.Bounds(); string a = Bnp.S(h, "a"), btn = Bnp.S(h, "b");
            uint down = btn == "right" ? 8u : btn == "middle" ? 0x20u : 2u;
            User32.SetCursorPos(b.X + Bnp.I(h, "x"), b.Y + Bnp.I(h, "y"));
            if (a == "down" || a == "dbl") User32.mouse_event(down, 0, 0, 0, IntPtr.Zero);
            if (a == "up" || a == "dbl") User32.mouse_event(down * 2, 0, 0, 0, IntPtr.Zero);
            if (a == "wheel") User32.mouse_event(0x800, 0, 0, Bnp.I(h, "d"), IntPtr.Zero);
            if (a == "down" || a == "dbl") Act(x, "鼠标 " + a + " " + btn);
        }

        private static string Sandbox(string rel) {
            string root = Path.GetFullPath(NativeCfg.Current.FileRoot != "" ? NativeCfg.Current.FileRoot : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)).TrimEnd(Path.DirectorySeparatorChar);
            if (Path.IsPathRooted(rel)) return null;
            string full = Path.GetFullPath(Path.Combine(root, rel)).TrimEnd(Path.DirectorySeparatorChar);
            return full == root || full.StartsWith(root + Path.DirectorySeparatorChar) ? full : null;
        }

        private void Files(Session x, string t, Dictionary<string, object> h, byte[] body) {
            string rel = Bnp.S(h, "path"), full = NativeCfg.Current.AllowFile ? Sandbox(rel) : null; var l = link;
            if (full == null) { Reply(x, t, false, NativeCfg.Current.AllowFile ? "路径越界，已拒绝" : "对方未允许文件管理"); return; }
            try {
                if (t == "fs.list") {
                    var d = new DirectoryInfo(full); var items = new List<object>();
                    foreach (var i in d.GetDirectories()) items.Add(Bnp.M("name", i.Name, "dir", true, "size", 0, "mtime", i.LastWriteTime.ToString("yyyy-MM-dd HH:mm")));
                    foreach (var i in d.GetFiles()) items.Add(Bnp.M("name", i.Name, "dir", false, "size", i.Length, "mtime", i.LastWriteTime.ToString("yyyy-MM-dd HH:mm")));
                    l.Send(Bnp.M("t", "fs.list", "s", x.S, "path", rel, "items", items));
                } else if (t == "fs.get") {
                    var f = File.OpenRead(full); Act(x, "下载 " + rel);
                    new Thread(() => { try {
                        using (f) {
                            long off = 0, len = f.Length; var buf = new byte[65536];
                            do {
                                int n = f.Read(buf, 0, buf.Length); var chunk = new byte[n]; Buffer.BlockCopy(buf, 0, chunk, 0, n);
                                l.Send(Bnp.M("t", "fs.data", "s", x.S, "path", rel, "off", off, "last", off + n >= len), chunk); off += n;
                            } while (off < len && x.On && !l.Closed);
                        }
                    } catch (Exception ex) { Reply(x, t, false, ex.Message); } }) { IsBackground = true }.Start();
                } else if (t == "fs.put") {
                    long off = Convert.ToInt64(h["off"]);
                    using (var f = new FileStream(full, off == 0 ? FileMode.Create : FileMode.Open, FileAccess.Write)) { f.Position = off; f.Write(body, 0, body.Length); }
                    if (Bnp.B(h, "last")) { Reply(x, t, true, "上传完成：" + rel); Act(x, "上传 " + rel); }
                }
            } catch (Exception ex) { Reply(x, t, false, ex.Message); }
        }

        private void Reply(Session x, string what, bool ok, string msg) { var l = link; if (l != null) l.Send(Bnp.M("t", "result", "s", x.S, "what", what, "ok", ok, "msg", msg)); }
        private void Act(Session x, string what) { if (NativeCfg.Current.LogActions) Log("remote", x.From + " · " + what); }

        private void Incoming(Dictionary<string, object> h) {
            var c = NativeCfg.Current; int s = Bnp.I(h, "s"), n;
            string from = Bnp.S(h, "from"), user = Bnp.S(h, "user"), pw = Bnp.S(h, "password"), why = null;
            bool control = Bnp.S(h, "mode") != "view";
            string kind = control ? "控制" : "查看";
            lock (sessions) n = sessions.Count;
            if (n >= c.MaxSessions) why = "会话数已达上限";
            else if (c.AccessPassword != "" && pw != c.AccessPassword) why = "访问密码错误";
            else if (!(c.AllowUnattended && (c.UnattendedPassword == "" || pw == c.UnattendedPassword)) && c.RequireConfirm &&
                     !Confirm(from + "（" + (user == "" ? "匿名" : user) + "）请求" + kind + "本机，是否允许？")) why = "对方拒绝了连接";
            var l = link; if (l == null) return;
            if (why != null) { l.Send(Bnp.M("t", "reject", "s", s, "msg", why)); Log("reject", from + " / " + why); return; }
            lock (sessions) sessions[s] = new Session { S = s, From = from, Control = control };
            l.Send(Bnp.M("t", "accept", "s", s));
            Log("accept", from + " / " + kind + " / #" + s);
            if (OnNotify != null) OnNotify(from + " 已连接（" + kind + "）");
        }

        private static bool Confirm(string text) { return OnUi(() => MessageBox.Show(text, Cfg.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes); }
        private static bool OnUi(Func<bool> f) {
            var form = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
            return form != null && form.InvokeRequired ? (bool)form.Invoke(f) : f();
        }

        private void Status(string s) { if (OnStatus != null) OnStatus(s); }
        private void Log(string action, string s) { if (OnLog != null) OnLog(action + " · " + s); }

        public void Dispose() { disposed = true; var l = link; if (l != null) l.Dispose(); }
    }

    internal static class User32 {
        [DllImport("user32")] public static extern bool SetCursorPos(int x, int y);
        [DllImport("user32")] public static extern void mouse_event(uint flags, int dx, int dy, int data, IntPtr extra);
        [DllImport("user32")] public static extern void keybd_event(byte vk, byte scan, uint flags, IntPtr extra);
        [DllImport("user32")] public static extern bool LockWorkStation();
    }
}
