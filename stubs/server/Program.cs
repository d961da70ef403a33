// Stand-in for the garrorix relay server (BNP/1) and the website's PHP API.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Beetle.Native;
using Fields = System.Collections.Generic.Dictionary<string, string>;

public static class Program {
    class Peer { public Bnp L; public string Dev = "", User = "", Alias = "", Host = "", Os = ""; public int Uid, PushV; public bool Ctl, Same; public DateTime Seen = DateTime.Now; }
    class User { public string Name, Pass; public int Id; }
    static object L = new object();
    static Dictionary<string, User> users = new Dictionary<string, User>();
    static Fields tokens = new Fields();
    static Dictionary<string, Fields> devices = new Dictionary<string, Fields>();
    static Dictionary<string, Peer> hosts = new Dictionary<string, Peer>();
    static Dictionary<int, Peer[]> sessions = new Dictionary<int, Peer[]>();
    static int nextS, pushV;
    static RSACryptoServiceProvider rsa;

    public static int Main(string[] args) {
        try { Console.OutputEncoding = new UTF8Encoding(false); } catch { }
        int relay = Arg(args, 0, 21130), tunnel = Arg(args, 1, 80), web = Arg(args, 2, 8080);
        string keyFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server-key.xml");
        rsa = new RSACryptoServiceProvider(2048); if (File.Exists(keyFile)) rsa.FromXmlString(File.ReadAllText(keyFile)); else File.WriteAllText(keyFile, rsa.ToXmlString(true));
        var http = new HttpListener();
        try { http.Prefixes.Add("http://*:" + web + "/"); http.Start(); Log("web listening on " + web); }
        catch (Exception ex) { Log("web port " + web + " unavailable: " + ex.Message); return 1; }
        if (!Listen(relay, "relay")) return 1;
        Listen(tunnel, "tunnel");
        while (true) try { var x = http.GetContext(); ThreadPool.QueueUserWorkItem(_ => Web(x)); } catch (Exception ex) { Log("web: " + ex.Message); Thread.Sleep(100); }
    }
    static int Arg(string[] a, int i, int d) { int v; return a.Length > i && int.TryParse(a[i], out v) ? v : d; }
    static void Log(string s) { Console.WriteLine(DateTime.Now.ToString("HH:mm:ss ") + s); Console.Out.Flush(); }

    static bool Listen(int port, string what) {
        TcpListener l;
        try { l = new TcpListener(IPAddress.Any, port); l.Start(); } catch (Exception ex) { Log(what + " port " + port + " unavailable: " + ex.Message); return false; }
        Log(what + " listening on " + port);
        new Thread(() => {
            while (true) try { var c = l.AcceptTcpClient(); new Thread(() => Serve(c)) { IsBackground = true }.Start(); } catch (Exception ex) { Log(what + ": " + ex.Message); Thread.Sleep(100); }
        }) { IsBackground = true }.Start();
        return true;
    }

    static void Serve(TcpClient c) {
        Bnp link = null; Peer p = null; string who = "?";
        try {
            link = new Bnp(c); who = link.Remote; string tok;
            var a = link.Greet(rsa, out tok); var role = Bnp.S(a, "role");
            p = new Peer { L = link, Dev = Bnp.S(a, "device_id"), Ctl = role == "controller" };
            User u; lock (L) { string n; u = tokens.TryGetValue(tok ?? "", out n) ? users[n] : null; }
            if (p.Ctl && u == null) { link.Send(Bnp.M("t", "error", "msg", "账号令牌无效，请重新登录")); Log("auth refused: controller " + p.Dev + ", bad token"); return; }
            if (u != null) { p.User = u.Name; p.Uid = u.Id; }
            Log("auth " + role + " " + p.Dev + " user " + (u == null ? "(anonymous)" : u.Name + " #" + u.Id) + " @" + who);
            link.Send(Bnp.M("t", "welcome", "user", p.User, "user_id", p.Uid)); link.Begin();
            Log("closed " + role + " " + p.Dev + ": " + link.Run((h, b) => Handle(p, h, b)));
        } catch (Exception ex) { Log("handshake failed @" + who + ": " + ex.Message); }
        finally { if (link != null) link.Dispose(); else c.Close(); if (p != null) Drop(p); }
    }

    static void Handle(Peer p, Dictionary<string, object> h, byte[] b) {
        var t = Bnp.S(h, "t"); int s = Bnp.I(h, "s");
        if (t == "ping") { lock (L) p.Seen = DateTime.Now; p.L.Send(Bnp.M("t", "pong")); }
        else if (t == "register" && !p.Ctl) {
            Peer old;
            lock (L) { p.Alias = Bnp.S(h, "alias"); p.Host = Bnp.S(h, "hostname"); p.Os = Bnp.S(h, "os_version"); p.Same = Bnp.B(h, "same_account"); p.Seen = DateTime.Now; hosts.TryGetValue(p.Dev, out old); hosts[p.Dev] = p; }
            Log("register host " + p.Dev + " \"" + p.Alias + "\" user " + p.User + (p.Same ? ", same account only" : "") + (old != null && old != p ? ", replaces a link" : ""));
            Push(p.Uid); if (old != null && old != p && old.Uid != p.Uid) Push(old.Uid);
        } else if (t == "connect" && p.Ctl) {
            var target = Bnp.S(h, "target"); Peer hp; string err = null;
            lock (L) {
                if (!hosts.TryGetValue(target, out hp)) err = "对方不在线";
                else if (hp.Same && hp.Uid != p.Uid) err = "对方仅允许同账号连接";
                else sessions[s = ++nextS] = new[] { p, hp };
            }
            Log(err != null ? "connect " + p.Dev + " -> " + target + " refused: " + err : "session #" + s + ": " + p.Dev + " -> " + target + " " + Bnp.S(h, "mode"));
            if (err != null) p.L.Send(Bnp.M("t", "error", "msg", err));
            else hp.L.Send(Bnp.M("t", "incoming", "s", s, "from", p.Dev, "user", p.User, "mode", Bnp.S(h, "mode"), "password", Bnp.S(h, "password")));
        } else if (h.ContainsKey("s")) {
            Peer o = null; Peer[] e;
            lock (L) if (sessions.TryGetValue(s, out e) && (e[0] == p || e[1] == p) && (t != "accept" && t != "reject" || e[1] == p)) { o = e[0] == p ? e[1] : e[0]; if (t == "reject" || t == "close") sessions.Remove(s); }
            if (o == null) return;
            if (t == "accept") { o.L.Send(Bnp.M("t", "accepted", "s", s)); Log("session #" + s + " accepted"); }
            else if (t == "reject") { var m = Bnp.S(h, "msg"); o.L.Send(Bnp.M("t", "error", "msg", m == "" ? "对方拒绝了连接" : m)); Log("session #" + s + " rejected: " + m); }
            else { o.L.Send(h, b); if (t == "close") Log("session #" + s + " closed by " + p.Dev); }
        }
    }

    static void Push(int uid) {
        if (uid <= 0) return;
        List<Peer> on; List<Dictionary<string, object>> all; int v;
        lock (L) {
            v = ++pushV; on = hosts.Values.Where(x => x.Uid == uid).ToList();
            all = on.Select(x => Bnp.M("device_id", x.Dev, "alias", x.Alias, "hostname", x.Host, "username", x.User, "os_version", x.Os, "public_ip", x.L.Remote, "last_seen", x.Seen.ToString("yyyy-MM-dd HH:mm:ss"))).ToList();
        }
        for (int i = 0; i < on.Count; i++) lock (on[i]) if (on[i].PushV < v) { on[i].PushV = v; on[i].L.Send(Bnp.M("t", "devices", "list", all.Where((d, j) => j != i).ToList())); }
        Log("devices sent to user #" + uid + ": " + on.Count + " online");
    }

    static void Drop(Peer p) {
        var ends = new List<KeyValuePair<int, Peer>>(); bool gone; Peer cur;
        lock (L) {
            foreach (var kv in sessions.Where(kv => kv.Value.Contains(p)).ToList()) { sessions.Remove(kv.Key); ends.Add(new KeyValuePair<int, Peer>(kv.Key, kv.Value[0] == p ? kv.Value[1] : kv.Value[0])); }
            gone = hosts.TryGetValue(p.Dev, out cur) && cur == p && hosts.Remove(p.Dev);
        }
        foreach (var e in ends) { e.Value.L.Send(Bnp.M("t", "close", "s", e.Key)); Log("session #" + e.Key + " ended"); }
        if (gone) { Log("host offline " + p.Dev); Push(p.Uid); }
    }

    static void Web(HttpListenerContext x) {
        try {
            var path = x.Request.Url.AbsolutePath; var f = Form(x.Request.Url.Query.TrimStart('?'));
            using (var r = new StreamReader(x.Request.InputStream, Encoding.UTF8)) foreach (var kv in Form(r.ReadToEnd())) f[kv.Key] = kv.Value;
            var a = F(f, "action");
            var j = path == "/api/auth.php" ? Auth(a, f) : path == "/api/config.php" ? Bnp.M("ok", true, "version", "1.0.0") : path == "/api/device.php" ? Device(a, f) : null;
            if (j != null) Reply(x, 200, "application/json", Bnp.Js.Serialize(j));
            else if (path == "/console.php" || path == "/admin/" || path == "/admin") Reply(x, 200, "text/html", Page(path != "/console.php"));
            else Reply(x, 404, "text/html", "404 Not Found");
        } catch (Exception ex) { Log("web request failed: " + ex.Message); try { x.Response.Abort(); } catch { } }
    }
    static Fields Form(string s) {
        var d = new Fields();
        foreach (var p in s.Split('&')) { var kv = p.Split(new[] { '=' }, 2); if (p != "") d[WebUtility.UrlDecode(kv[0])] = kv.Length > 1 ? WebUtility.UrlDecode(kv[1]) : ""; }
        return d;
    }
    static string F(Fields f, string k) { string v; return f.TryGetValue(k, out v) ? v : ""; }
    static Dictionary<string, object> Fail(string msg) { return Bnp.M("ok", false, "msg", msg); }
    static void Reply(HttpListenerContext x, int code, string type, string s) {
        var b = Encoding.UTF8.GetBytes(s); var r = x.Response;
        r.StatusCode = code; r.ContentType = type + "; charset=utf-8"; r.ContentLength64 = b.Length; r.OutputStream.Write(b, 0, b.Length); r.Close();
    }

    static Dictionary<string, object> Auth(string a, Fields f) {
        string n = F(f, "username").Trim(), pw = F(f, "password"), tok = F(f, "token"), who; User u;
        lock (L) {
            if (a == "logout") { if (tokens.TryGetValue(tok, out who)) { tokens.Remove(tok); Log("logout " + who); } return Bnp.M("ok", true); }
            if (a == "register") {
                if (n == "" || pw == "") return Fail("用户名和密码不能为空");
                if (users.ContainsKey(n)) return Fail("用户名已存在");
                users[n] = u = new User { Name = n, Pass = pw, Id = users.Count + 1 };
            } else if (a == "login") {
                if (!users.TryGetValue(n, out u) || u.Pass != pw) { Log("login failed: " + n); return Fail("用户名或密码错误"); }
            } else return Fail("未知操作");
            var b = new byte[16]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
            var t = string.Concat(b.Select(x => x.ToString("x2"))); tokens[t] = n;
            Log(a + " " + n + " #" + u.Id);
            return Bnp.M("ok", true, "token", t, "username", n);
        }
    }

    static Dictionary<string, object> Device(string a, Fields f) {
        if (a != "report" && a != "heartbeat") return Fail("未知操作");
        string id = F(f, "device_id"), who; Fields d;
        lock (L) {
            if (!tokens.TryGetValue(F(f, "token"), out who)) return Fail("登录已失效");
            if (id == "") return Fail("缺少设备ID");
            if (!devices.TryGetValue(id, out d)) devices[id] = d = new Fields();
            foreach (var k in new[] { "alias", "hostname", "os_version" }) if (f.ContainsKey(k) || !d.ContainsKey(k)) d[k] = F(f, k);
            d["username"] = who; d["action"] = a; d["time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Log("device " + a + " " + id + " \"" + d["alias"] + "\" user " + who);
        }
        return Bnp.M("ok", true);
    }

    static string Page(bool admin) {
        var sb = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>garrorix " + (admin ? "管理后台" : "控制台") + "</title></head><body><table border=\"1\">");
        sb.Append(Row("th", "设备ID", "别名", "主机名", "系统", "用户", "最后上报", "在线"));
        lock (L) {
            foreach (var kv in devices) sb.Append(Row("td", kv.Key, kv.Value["alias"], kv.Value["hostname"], kv.Value["os_version"], kv.Value["username"], kv.Value["time"] + " " + kv.Value["action"], hosts.ContainsKey(kv.Key) ? "是" : "否"));
            if (admin) sb.Append("</table><p>用户</p><table border=\"1\">").Append(string.Concat(users.Values.Select(u => Row("td", u.Id + "", u.Name))));
        }
        return sb.Append("</table></body></html>").ToString();
    }
    static string Row(string tag, params string[] c) { return "<tr>" + string.Concat(c.Select(v => "<" + tag + ">" + v.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;") + "</" + tag + ">")) + "</tr>"; }
}
