using System;

namespace Beetle.Native {
    public class ControllerSession : IDisposable {
        public string LastError = "未实现";
        public int SessionId;

        public bool Start(string host, int port, string token, string role, string deviceId, int timeoutSec) { return false; }
        public bool ConnectTarget(string peer, string mode, string password, int timeoutSec) { return false; }
        public void Dispose() { }
    }
}
