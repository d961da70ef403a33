using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Beetle.Native;
using Xunit;

namespace Beetle.Tests {
    public class RelayTests {
        private static string Refusal(Func<ControllerSession> open) { try { open().Dispose(); return "ok"; } catch (Exception e) { return e.Message; } }

        [Fact]
        public void HostSeesItsDevicesAndAcceptsAControlSession() {
            using (var srv = new Server("dave")) {
                string note = null; var host = srv.StartHost(); host.OnNotify = s => note = s;
                var other = Bnp.Dial("127.0.0.1", srv.Relay, 5); other.Hello("host", Cfg.Token, "222333444", true);
                other.Send(Bnp.M("t", "register", "alias", "other", "hostname", "h2", "os_version", "x", "same_account", false));
                Assert.True(H.Pump(() => host.Devices.Any(d => Bnp.S(d, "device_id") == "222333444")));
                var cs = H.Session("control");
                Assert.True(cs.SessionId > 0); Assert.True(H.Pump(() => note != null)); Assert.Equal("555666777 已连接（控制）", note);
                cs.Dispose(); other.Dispose();
            }
        }

        [Fact]
        public void PolicyAndRelayRefusals() {
            using (var srv = new Server("erin")) {
                var c = NativeCfg.Current; c.SameAccountOnly = true; c.AccessPassword = "secret"; srv.StartHost();
                Assert.Equal("访问密码错误", Refusal(() => H.Session("control", null, "x")));
                Assert.Equal("ok", Refusal(() => H.Session("control", null, "secret")));
                Assert.Equal("对方仅允许同账号连接", Refusal(() => H.Session("control", H.Register("frank"), "secret")));
                c.MaxSessions = 0; Assert.Equal("会话数已达上限", Refusal(() => H.Session("control", null, "secret")));
                var cs = new ControllerSession();
                Assert.False(cs.Start("127.0.0.1", srv.Relay, "bogus", "controller", "1", 5)); Assert.Equal("账号令牌无效，请重新登录", cs.LastError);
                Assert.True(cs.Start("127.0.0.1", srv.Relay, Cfg.Token, "controller", "1", 5));
                Assert.False(cs.ConnectTarget("123123123", "control", "", 5)); Assert.Equal("对方不在线", cs.LastError);
            }
        }

        [Fact]
        public void TamperedFrameClosesTheLink() {
            var ls = new TcpListener(IPAddress.Loopback, 0); ls.Start();
            var server = Task.Run(() => {
                var tc = ls.AcceptTcpClient(); var l = new Bnp(tc); string token;
                l.Greet(new RSACryptoServiceProvider(2048), out token); l.Send(Bnp.M("t", "welcome")); l.Begin(); l.Send(Bnp.M("t", "pong"));
                return tc;
            });
            var cl = Bnp.Dial("127.0.0.1", ((IPEndPoint)ls.LocalEndpoint).Port, 5); cl.Hello("host", "", "1", true);
            byte[] b; Assert.Equal("pong", Bnp.S(cl.Read(out b), "t"));
            var junk = new byte[100]; junk[3] = 96; server.Result.GetStream().Write(junk, 0, 100);
            Assert.Equal("MAC 校验失败，链路已关闭", Assert.Throws<IOException>(() => cl.Read(out b)).Message);
        }

        [Fact]
        public void PlainLinksStillAuthenticateAndHostFallsBackToTheTunnel() {
            using (var srv = new Server("gina")) {
                NativeCfg.Current.Encrypt = false; srv.StartHost(); H.Session("control").Dispose();
                srv.Host.Dispose(); NativeCfg.Current.ServerPort = 9;
                Assert.Equal("tunnel", srv.StartHost().Transit);
            }
        }
    }
}
