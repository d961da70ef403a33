using System.Windows.Forms;
using Beetle.Native;
using Xunit;

namespace Beetle.Tests {
    public class AccountTests {
        private static LoginForm Submit(string user, string pass, string button) {
            var lf = new LoginForm(); lf.Show();
            H.Get<TextBox>(lf, "txtUser").Text = user; H.Get<TextBox>(lf, "txtPass").Text = pass; H.Click(lf, button);
            return lf;
        }

        [Fact]
        public void RegisterLogoutAndLoginThroughTheForms() {
            using (new Server()) {
                Assert.True(Submit("alice", "pw1", "注册").Success);
                string token = Cfg.Token; Cfg.Token = ""; Cfg.Load();
                Assert.Equal(token, Cfg.Token); Assert.Equal("alice", Cfg.Username);
                var f = new MainForm(); f.Show();
                Assert.Contains("alice", H.Get<Label>(f, "lblAccount").Text); Assert.Equal("● alice", H.Get<Label>(f, "sideUser").Text);
                H.Click(f, "退出登录"); f.Close();
                Assert.Equal("", Cfg.Token);
                Assert.Contains("\"ok\":false", DeviceReport.Post(token, Cfg.DeviceId, "", false));
                Assert.True(Submit("alice", "pw1", "登录").Success);
            }
        }

        [Fact]
        public void DeviceReportReachesTheConsole() {
            using (new Server("bob")) {
                NativeCfg.Current.Alias = "desk-1"; NativeCfg.Save();
                var f = new MainForm(); f.Show();
                Assert.True(H.Pump(() => Http.Get(Cfg.Web("console.php")).Contains("desk-1")));
                Assert.Contains(Cfg.DeviceId, Http.Get(Cfg.Web("admin/"))); f.Close();
            }
        }

        [Fact]
        public void RefusalsShowTheirMessages() {
            using (new Server("carol")) {
                Assert.Equal("请输入用户名和密码", H.Get<Label>(Submit("carol", "", "登录"), "lblMsg").Text);
                var wrong = Submit("carol", "bad", "登录");
                Assert.False(wrong.Success); Assert.Equal("用户名或密码错误", H.Get<Label>(wrong, "lblMsg").Text);
                Assert.Contains("\"ok\":false", DeviceReport.Post("no-such-token", Cfg.DeviceId, "", true));
            }
        }
    }
}
