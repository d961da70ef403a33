using System;
using System.Collections.Generic;
using System.Threading;

namespace Beetle.Native {
    public class ControllerSession : IDisposable {
        public string LastError = "";
        public int SessionId;
        public event Action<Dictionary<string, object>, byte[]> OnMessage;
        private Bnp link;
        private Dictionary<string, object> answer;
        private readonly ManualResetEvent answered = new ManualResetEvent(false);

        public bool Start(string host, int port, string token, string role, string deviceId, int timeoutSec) {
            try {
                var l = link = Bnp.Dial(host, port, timeoutSec);
                l.Hello(role, token, deviceId, NativeCfg.Current.Encrypt);
                new Thread(() => {
                    string why = l.Run(Handle); if (SessionId == 0 && LastError == "") LastError = why;
                    answered.Set();
                    var m = OnMessage; if (m != null) m(Bnp.M("t", "close", "msg", why), new byte[0]);
                }) { IsBackground = true }.Start();
                return true;
            } catch (Exception ex) { LastError = ex.Message; if (link != null) link.Dispose(); return false; }
        }

        public bool ConnectTarget(string peer, string mode, string password, int timeoutSec) {
            answer = null; answered.Reset();
            link.Send(Bnp.M("t", "connect", "target", peer, "mode", mode, "password", password ?? ""));
            if (!answered.WaitOne(Math.Max(1, timeoutSec) * 1000)) { LastError = "等待对方响应超时"; return false; }
            if (Bnp.S(answer, "t") != "accepted") { if (answer != null) LastError = Bnp.S(answer, "msg"); return false; }
            SessionId = Bnp.I(answer, "s");
            return true;
        }

        private void Handle(Dictionary<string, object> h, byte[] body) {
            string t = Bnp.S(h, "t");
            if (SessionId == 0 && (t == "accepted" || t == "error")) { answer = h; answered.Set(); return; }
            var m = OnMessage; if (m != null) m(h, body);
        }

        public void Send(Dictionary<string, object> h, byte[] body = null) { h["s"] = SessionId; link.Send(h, body); }

        public void Dispose() {
            if (link == null || link.Closed) return;
            if (SessionId != 0) link.Send(Bnp.M("t", "close", "s", SessionId));
            link.Dispose();
        }
    }
}
