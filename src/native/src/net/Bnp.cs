using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Beetle.Native {
    public class Bnp : IDisposable {
        public static readonly JavaScriptSerializer Js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly TcpClient tcp;
        private readonly Stream st;
        private readonly object wlock = new object();
        private byte[] aesKey, macKey;
        private bool enc, wantEnc;
        public bool Closed;
        public readonly string Remote;
        public string Server = "";

        public Bnp(TcpClient c) { tcp = c; tcp.NoDelay = true; st = c.GetStream(); Remote = ((IPEndPoint)c.Client.RemoteEndPoint).Address.ToString(); }

        public static Bnp Dial(string host, int port, int timeoutSec) {
            var c = new TcpClient();
            try {
                var ar = c.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(Math.Max(1, timeoutSec) * 1000)) throw new IOException("连接 " + host + ":" + port + " 超时");
                c.EndConnect(ar);
                c.ReceiveTimeout = Math.Max(1, timeoutSec) * 1000;
                return new Bnp(c) { Server = host + ":" + port };
            } catch { c.Close(); throw; }
        }

        public static Dictionary<string, object> M(params object[] kv) {
            var d = new Dictionary<string, object>();
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }
        public static string S(Dictionary<string, object> h, string k) { object v; return h != null && h.TryGetValue(k, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : ""; }
        public static int I(Dictionary<string, object> h, string k) { long v; long.TryParse(S(h, k), out v); return (int)v; }
        public static bool B(Dictionary<string, object> h, string k) { return S(h, k) == "True"; }
        private static byte[] Rand(int n) { var b = new byte[n]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return b; }
        private static void Be(int v, byte[] b, int o) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
        private static int Be(byte[] b, int o) { return b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]; }

        public Dictionary<string, object> Hello(string role, string token, string deviceId, bool encrypt) {
            byte[] b; var hello = Read(out b);
            if (S(hello, "t") != "hello" || S(hello, "proto") != "BNP/1") throw new IOException("服务端协议不匹配");
            aesKey = Rand(32); macKey = Rand(32);
            byte[] key;
            using (var rsa = new RSACryptoServiceProvider()) {
                rsa.FromXmlString(S(hello, "rsa"));
                string known = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Beetle", "native", "known-servers.ini"), pin = Server + "=" + Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(S(hello, "rsa"))));
                var seen = File.Exists(known) ? Array.Find(File.ReadAllLines(known), p => p.StartsWith(Server + "=")) : null;
                if (seen == null) { Directory.CreateDirectory(Path.GetDirectoryName(known)); File.AppendAllText(known, pin + "\n"); }
                else if (seen != pin) throw new IOException("服务端公钥与首次连接时不同，已拒绝（见 " + known + "）");
                key = rsa.Encrypt(Encoding.UTF8.GetBytes(Js.Serialize(M("token", token ?? "", "aes", Convert.ToBase64String(aesKey), "mac", Convert.ToBase64String(macKey)))), true);
            }
            Send(M("t", "auth", "role", role, "device_id", deviceId, "enc", encrypt, "key", Convert.ToBase64String(key)));
            var w = Read(out b);
            if (S(w, "t") != "welcome") throw new IOException(S(w, "msg") == "" ? "握手失败" : S(w, "msg"));
            tcp.ReceiveTimeout = 0; enc = encrypt;
            return w;
        }

        public Dictionary<string, object> Greet(RSACryptoServiceProvider rsa, out string token) {
            tcp.ReceiveTimeout = 15000;
            Send(M("t", "hello", "proto", "BNP/1", "rsa", rsa.ToXmlString(false)));
            byte[] b; var a = Read(out b);
            if (S(a, "t") != "auth") throw new IOException("握手失败");
            var k = (Dictionary<string, object>)Js.DeserializeObject(Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(S(a, "key")), true)));
            token = S(k, "token"); aesKey = Convert.FromBase64String(S(k, "aes")); macKey = Convert.FromBase64String(S(k, "mac"));
            if (aesKey.Length != 32 || macKey.Length != 32) throw new IOException("密钥长度错误");
            wantEnc = B(a, "enc"); tcp.ReceiveTimeout = 0;
            return a;
        }
        public void Begin() { lock (wlock) enc = wantEnc; }

        public void Send(Dictionary<string, object> h, byte[] body = null) {
            var j = Encoding.UTF8.GetBytes(Js.Serialize(h)); body = body ?? new byte[0];
            var p = new byte[4 + j.Length + body.Length];
            Be(j.Length, p, 0); Buffer.BlockCopy(j, 0, p, 4, j.Length); Buffer.BlockCopy(body, 0, p, 4 + j.Length, body.Length);
            try {
                lock (wlock) {
                    if (enc) p = Seal(p);
                    var f = new byte[4 + p.Length]; Be(p.Length, f, 0); Buffer.BlockCopy(p, 0, f, 4, p.Length);
                    st.Write(f, 0, f.Length);
                }
            } catch { Dispose(); }
        }

        public Dictionary<string, object> Read(out byte[] body) {
            int n = Be(ReadN(4), 0);
            if (n < 4 || n > 64 << 20) throw new IOException("帧长度非法");
            var p = ReadN(n);
            if (enc) p = Open(p);
            int jl = Be(p, 0);
            if (jl < 0 || jl > p.Length - 4) throw new IOException("帧头非法");
            var h = Js.DeserializeObject(Encoding.UTF8.GetString(p, 4, jl)) as Dictionary<string, object>;
            if (h == null) throw new IOException("帧头非法");
            body = new byte[p.Length - 4 - jl]; Buffer.BlockCopy(p, 4 + jl, body, 0, body.Length);
            return h;
        }

        public string Run(Action<Dictionary<string, object>, byte[]> handle) {
            try {
                while (true) { byte[] b; var h = Read(out b); try { handle(h, b); } catch { } }
            } catch (Exception ex) { Dispose(); return ex.Message; }
        }

        private byte[] ReadN(int n) {
            var b = new byte[n];
            for (int o = 0; o < n;) { int r = st.Read(b, o, n - o); if (r <= 0) throw new IOException("连接已断开"); o += r; }
            return b;
        }

        private byte[] Seal(byte[] p) {
            using (var a = Aes.Create()) {
                a.Key = aesKey; a.GenerateIV();
                var ct = a.CreateEncryptor().TransformFinalBlock(p, 0, p.Length);
                var o = new byte[16 + ct.Length + 32];
                Buffer.BlockCopy(a.IV, 0, o, 0, 16); Buffer.BlockCopy(ct, 0, o, 16, ct.Length);
                using (var hm = new HMACSHA256(macKey)) Buffer.BlockCopy(hm.ComputeHash(o, 0, 16 + ct.Length), 0, o, 16 + ct.Length, 32);
                return o;
            }
        }
        private byte[] Open(byte[] p) {
            if (p.Length < 64) throw new IOException("MAC 校验失败，链路已关闭");
            byte[] m; using (var hm = new HMACSHA256(macKey)) m = hm.ComputeHash(p, 0, p.Length - 32);
            int diff = 0; for (int i = 0; i < 32; i++) diff |= m[i] ^ p[p.Length - 32 + i];
            if (diff != 0) throw new IOException("MAC 校验失败，链路已关闭");
            using (var a = Aes.Create()) {
                var iv = new byte[16]; Buffer.BlockCopy(p, 0, iv, 0, 16);
                a.Key = aesKey; a.IV = iv;
                return a.CreateDecryptor().TransformFinalBlock(p, 16, p.Length - 48);
            }
        }

        public void Dispose() { Closed = true; try { tcp.Close(); } catch { } }
    }
}
