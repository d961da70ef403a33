using System;
using System.Collections.Generic;

namespace Beetle.Native {
    public class HostService : IDisposable {
        public Action<string> OnStatus, OnLog, OnNotify;
        public Action<List<Dictionary<string, object>>> OnDevices;
        public bool Online;
        public string Transit = "direct", LastError = "";
        public List<Dictionary<string, object>> Devices = new List<Dictionary<string, object>>();

        public void Start() { }
        public void Dispose() { }
    }
}
