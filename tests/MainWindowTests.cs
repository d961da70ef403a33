using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Beetle.Native;
using Microsoft.Win32;
using Xunit;

namespace Beetle.Tests {
    public class MainWindowTests {
        [Fact]
        public void StartsBorderlessWithSixPagesHidesOnCloseAndStartsMinimized() {
            H.Fresh();
            using (var f = new MainForm()) {
                f.Show(); H.Pump(() => false, 300);
                Assert.Equal(new Size(980, 640), f.Size); Assert.Equal(FormBorderStyle.None, f.FormBorderStyle);
                var pages = H.Get<Dictionary<string, Panel>>(f, "pages");
                foreach (var kv in H.Get<Dictionary<string, Button>>(f, "navs")) { kv.Value.PerformClick(); Assert.True(pages[kv.Key].Visible); }
                Assert.Equal(6, pages.Count);
                Assert.Contains("BNP/1", pages["about"].Controls[2].Controls[0].Text);
                H.Click(f, "✕"); Assert.False(f.Visible); f.Close();
            }
            NativeCfg.Current.StartMinimized = true; NativeCfg.Save();
            using (var f = new MainForm()) { f.Show(); H.Pump(() => !f.Visible, 3000); Assert.False(f.Visible); f.Close(); }
        }

        [Fact]
        public void DeviceIdIsMadeOnceAndCopied() {
            H.Fresh();
            string id = Cfg.DeviceId; Cfg.DeviceId = ""; Cfg.Load();
            Assert.Matches("^[0-9]{9}$", id); Assert.Equal(id, Cfg.DeviceId);
            using (var f = new MainForm()) { f.Show(); H.Click(f, "复制 ID"); Assert.Equal(id, Clipboard.GetText()); f.Close(); }
        }

        [Fact]
        public void SettingsSaveClampReloadAndHttps() {
            H.Fresh();
            using (var f = new MainForm()) {
                f.Show(); H.Get<Dictionary<string, Button>>(f, "navs")["settings"].PerformClick();
                var sp = H.Get<SettingsPanel>(f, "settingsPanel");
                H.Get<TextBox>(sp, "txtQuality").Text = "200"; H.Get<TextBox>(sp, "txtFps").Text = "0"; H.Get<TextBox>(sp, "txtHost").Text = "127.0.0.2";
                H.Get<CheckBox>(sp, "chkTls").Checked = true; H.Get<CheckBox>(sp, "chkAutoStart").Checked = true;
                H.Click(sp, "保存设置");
                H.Get<TextBox>(sp, "txtQuality").Text = "50"; H.Click(sp, "重新载入");
                Assert.Equal("95", H.Get<TextBox>(sp, "txtQuality").Text); f.Close();
            }
            NativeCfg.Load(); Cfg.Site = ""; Cfg.Load();
            Assert.Equal(95, NativeCfg.Current.Quality); Assert.Equal(1, NativeCfg.Current.Fps); Assert.Equal("127.0.0.2", NativeCfg.Current.ServerHost);
            Assert.Equal("https://127.0.0.1:9", Cfg.Site);
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) Assert.NotNull(k.GetValue("Beetle"));
        }

        [Fact]
        public void SessionsPageShowsLogNewestFirst() {
            H.Fresh();
            NativeCfg.Log("a", "first"); NativeCfg.Log("b", "second");
            using (var f = new MainForm()) {
                f.Show(); H.Get<Dictionary<string, Button>>(f, "navs")["sessions"].PerformClick();
                var g = H.Get<DataGridView>(f, "dgSessions");
                Assert.Equal(2, g.Rows.Count); Assert.Equal("second", g.Rows[0].Cells["detail"].Value); f.Close();
            }
        }

        [Fact]
        public void DiagnosePrintsSixChecksWhenNothingAnswers() {
            H.Fresh();
            using (var f = new MainForm()) {
                f.Show(); H.Get<Dictionary<string, Button>>(f, "navs")["diag"].PerformClick();
                var t = H.Get<TextBox>(f, "txtDiag");
                Assert.True(H.Pump(() => t.Text.Contains("[6]")));
                Assert.Contains("[3] 官网 API : 不可达", t.Text); Assert.Contains("[4] 被控服务 : 离线", t.Text); Assert.Matches(@"\d+x\d+ / \d+ 台显示器", t.Text); f.Close();
            }
        }
    }
}
