using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Beetle.Native;

namespace Beetle {
    public class MainForm : Form {
        private const int W = 980, H = 640, SideW = 190, TopH = 46, StatusH = 30;
        private Dictionary<string, Panel> pages = new Dictionary<string, Panel>();
        private Dictionary<string, Button> navs = new Dictionary<string, Button>();
        private string active = "home";
        private bool dragging, allowClose;
        private Point dragOffset;
        private NotifyIcon tray;
        private HostService host;
        private System.Windows.Forms.Timer reportTimer, uiTimer;
        private SmoothPanel navIndicator;
        private SettingsPanel settingsPanel;
        private HashSet<Button> hovered = new HashSet<Button>();
        private Label sideUser;

        public MainForm() {
            Cfg.Load();
            NativeCfg.Load();
            Text = Cfg.ProductName;
            Size = new Size(W, H);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg;
            MinimumSize = new Size(W, H);
            MaximumSize = new Size(W, H);
            try { Icon = new Icon(Path.Combine(Cfg.AppDir, "beetle.ico")); } catch { }

            BuildChrome();
            BuildHome();
            BuildDevices();
            BuildSessions();
            BuildSettings();
            BuildDiag();
            BuildAbout();
            AttachHovers(Controls["host"]);
            SwitchPage("home");
            BuildTray();
            UpdateAccountUI();

            Shown += (s, e) => {
                Motion.FadeIn(this);
                if (Program.StartMinimized) Hide();

                host = new HostService();
                host.OnStatus = s2 => Status(s2);
                host.OnLog = s2 => NativeCfg.Log("host", s2);
                host.OnDevices = list => UI(() => FillDevices(list));
                host.OnNotify = s2 => UI(() => {
                    lblHomeStatus.Text = s2;
                    if (NativeCfg.Current.NotifyOnConnect && tray != null)
                        tray.ShowBalloonTip(4000, "garrorix", s2, ToolTipIcon.Info);
                });
                host.Start();
                RefreshRecent();
                ReportDevice(false);
                if (NativeCfg.Current.AutoUpdate) new Thread(() => {
                    try { string v = Bnp.S(Http.Json(Http.Get(Cfg.Api("config.php"))), "version"); if (v != "" && v != "1.0.0") Status("发现新版本 " + v + "，请到官网下载更新"); } catch { }
                }) { IsBackground = true }.Start();

                reportTimer = new System.Windows.Forms.Timer { Interval = 300000 };
                reportTimer.Tick += (c, d) => ReportDevice(true);
                reportTimer.Start();
                uiTimer = new System.Windows.Forms.Timer { Interval = 1000 };
                uiTimer.Tick += (c, d) => RefreshOnlineLabel();
                uiTimer.Start();
            };

            FormClosing += (s, e) => {
                if (!allowClose && NativeCfg.Current.TrayOnClose) {
                    e.Cancel = true;
                    Hide();
                    return;
                }
                allowClose = true;
                try { if (host != null) host.Dispose(); } catch { }
            };
        }

        private void UI(Action a) {
            try { if (InvokeRequired) BeginInvoke(a); else a(); } catch { }
        }
        private void Status(string text) {
            UI(() => { lblStatus.Text = "  " + text; });
        }
        private void RefreshOnlineLabel() {
            try {
                if (lblOnline == null || host == null) return;
                if (host.Online) {
                    int n = host.Devices == null ? 0 : host.Devices.Count;
                    string transit = host.Transit == "tunnel" ? " · 隧道" : "";
                    lblOnline.Text = "● 已连接 · " + NativeCfg.Current.ServerHost + transit +
                                     (n > 0 ? " · 在线 " + n + " 台" : "");
                    lblOnline.ForeColor = Theme.Ok;
                } else {
                    string err = host.LastError;
                    if (string.IsNullOrEmpty(err)) err = "正在连接 " + NativeCfg.Current.ServerHost + " …";
                    if (err.Length > 18) err = err.Substring(0, 18) + "…";
                    lblOnline.Text = "● 未连接 · " + err;
                    lblOnline.ForeColor = Theme.Warn;
                }
            } catch { }
        }

        // ---------------- chrome ----------------

        private void BuildChrome() {
            var top = new Panel { Location = new Point(0, 0), Size = new Size(W, TopH), BackColor = Theme.Primary };
            top.Paint += (s, e) => {
                using (var b = new System.Drawing.Drawing2D.LinearGradientBrush(top.ClientRectangle,
                    Color.FromArgb(48, 112, 244), Color.FromArgb(28, 84, 208),
                    System.Drawing.Drawing2D.LinearGradientMode.Vertical))
                    e.Graphics.FillRectangle(b, top.ClientRectangle);
            };
            top.MouseDown += (s, e) => { dragging = true; dragOffset = new Point(e.X, e.Y); };
            top.MouseMove += (s, e) => { if (dragging) Location = new Point(Left + e.X - dragOffset.X, Top + e.Y - dragOffset.Y); };
            top.MouseUp += (s, e) => dragging = false;
            var iconL = Theme.L("◈", 18, Color.White, true); iconL.Location = new Point(16, 8); top.Controls.Add(iconL);
            var titleL = Theme.L(Cfg.ProductName + "   ·   原生内核", 10.5f, Color.White, true);
            titleL.Location = new Point(48, 13); top.Controls.Add(titleL);
            titleL.MouseDown += (s, e) => { dragging = true; dragOffset = new Point(e.X + 48, e.Y + 13); };

            Color idle = Color.FromArgb(38, 98, 224);
            var min = new Button { Text = "—", FlatStyle = FlatStyle.Flat, Size = new Size(40, TopH),
                Location = new Point(W - 86, 0), ForeColor = Color.White, BackColor = idle, Font = Theme.F(11) };
            min.FlatAppearance.BorderSize = 0;
            min.Click += (s, e) => WindowState = FormWindowState.Minimized;
            Motion.AttachHover(min, idle, Color.FromArgb(62, 124, 246), Color.FromArgb(24, 72, 180));
            top.Controls.Add(min);
            var close = new Button { Text = "✕", FlatStyle = FlatStyle.Flat, Size = new Size(40, TopH),
                Location = new Point(W - 44, 0), ForeColor = Color.White, BackColor = idle, Font = Theme.F(11) };
            close.FlatAppearance.BorderSize = 0;
            close.Click += (s, e) => Hide();
            Motion.AttachHover(close, idle, Color.FromArgb(214, 84, 84), Color.FromArgb(178, 52, 52));
            top.Controls.Add(close);
            Controls.Add(top);

            // side nav
            var side = new Panel { Location = new Point(0, TopH), Size = new Size(SideW, H - TopH - StatusH), BackColor = Theme.Side };
            var brand = Theme.L("◈  garrorix", 13, Color.White, true); brand.Location = new Point(14, 20); side.Controls.Add(brand);
            var sub = Theme.L("garrorix · BNP/1 原生内核", 8.5f, Color.FromArgb(150, 175, 220), false);
            sub.Location = new Point(16, 48); side.Controls.Add(sub);
            string[][] nav = {
                new[] { "home", "⌂   远程控制" },
                new[] { "devices", "▤   我的设备" },
                new[] { "sessions", "⇄   连接记录" },
                new[] { "settings", "⚙   设置" },
                new[] { "diag", "✚   连接诊断" },
                new[] { "about", "ⓘ   关于内核" },
            };
            int ny = 92;
            foreach (var n in nav) {
                var b = new Button {
                    Text = n[1], Font = Theme.F(10.5f), ForeColor = Color.White, BackColor = Theme.Side,
                    FlatStyle = FlatStyle.Flat, Size = new Size(SideW - 16, 44), Location = new Point(8, ny),
                    TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0), Cursor = Cursors.Hand
                };
                b.FlatAppearance.BorderSize = 0;
                string key = n[0];
                b.Tag = key;
                b.Click += (s, e) => SwitchPage(key);
                Motion.AttachHover(b, () => (string)b.Tag == active ? Theme.Primary : Theme.Side,
                    () => (string)b.Tag == active ? Color.FromArgb(58, 122, 246) : Theme.SideHover,
                    () => Theme.PrimaryDark);
                navs[key] = b;
                side.Controls.Add(b);
                ny += 48;
            }
            navIndicator = new SmoothPanel {
                Size = new Size(3, 26), Radius = 2, Shadow = false,
                FillColor = Color.FromArgb(96, 165, 250), BorderColor = Color.FromArgb(96, 165, 250),
                Location = new Point(4, 92 + 9)
            };
            side.Controls.Add(navIndicator);
            navIndicator.BringToFront();
            var userPanel = new Panel { Dock = DockStyle.Bottom, Height = 96, BackColor = Theme.Side };
            sideUser = Theme.L("● 未登录", 9.5f, Color.White, true); sideUser.Location = new Point(16, 14); sideUser.Size = new Size(160, 22); userPanel.Controls.Add(sideUser);
            var usub = Theme.L("登录后可跨设备管理你的设备", 8f, Color.FromArgb(150, 175, 220), false); usub.Location = new Point(16, 38); usub.Size = new Size(160, 40); userPanel.Controls.Add(usub);
            side.Controls.Add(userPanel);
            Controls.Add(side);

            // status bar
            var status = new Panel { Location = new Point(0, H - StatusH), Size = new Size(W, StatusH), BackColor = Color.FromArgb(233, 239, 249) };
            lblStatus = Theme.L("  正在初始化…", 8.5f, Theme.Ink2, false);
            lblStatus.Location = new Point(0, 6); lblStatus.AutoSize = true; status.Controls.Add(lblStatus);
            lblRight = Theme.L("V1.0.0  ·  BNP/1  ·  " + Cfg.Site, 8.5f, Theme.Muted, false);
            lblRight.Location = new Point(W - 360, 6); lblRight.AutoSize = true; status.Controls.Add(lblRight);
            Controls.Add(status);

            // host area
            var host = new Panel { Location = new Point(SideW, TopH), Size = new Size(W - SideW, H - TopH - StatusH), BackColor = Theme.Bg, Name = "host" };
            Controls.Add(host);
        }

        private Panel Page(string key) {
            var p = new SmoothPanel { Dock = DockStyle.Fill, Radius = 0, Shadow = false, FillColor = Theme.Bg, Visible = false };
            pages[key] = p;
            Controls["host"].Controls.Add(p);
            return p;
        }

        private void PageTitle(Panel p, string title, string sub) {
            var l = Theme.L(title, 17, Theme.Ink, true); l.Location = new Point(28, 20); p.Controls.Add(l);
            var s = Theme.L(sub, 9, Theme.Muted, false); s.Location = new Point(28, 50); p.Controls.Add(s);
        }

        private SmoothPanel Card(Panel p, int x, int y, int w, int h) {
            var pn = new SmoothPanel { Location = new Point(x, y), Size = new Size(w, h), Radius = 12, Shadow = true,
                FillColor = Theme.Card, BorderColor = Theme.Line };
            p.Controls.Add(pn);
            return pn;
        }

        private void Hover(Button b) {
            if (b == null || hovered.Contains(b)) return;
            hovered.Add(b);
            bool primary = b.BackColor.ToArgb() == Theme.Primary.ToArgb();
            Motion.AttachHover(b,
                primary ? Theme.Primary : Color.White,
                primary ? Color.FromArgb(62, 124, 246) : Color.FromArgb(243, 247, 253),
                primary ? Theme.PrimaryDark : Color.FromArgb(226, 235, 250));
        }

        private void AttachHovers(Control root) {
            foreach (Control c in root.Controls) {
                if (c is SettingsPanel) continue;
                var b = c as Button;
                if (b != null) Hover(b);
                if (c.Controls.Count > 0) AttachHovers(c);
            }
        }

        private void SwitchPage(string key) {
            if (!pages.ContainsKey(key)) return;
            active = key;
            foreach (var kv in pages) kv.Value.Visible = kv.Key == key;
            foreach (var kv in navs) Motion.Tint(kv.Value, kv.Key == key ? Theme.Primary : Theme.Side, 260);
            if (navIndicator != null) Motion.SlideTo(navIndicator, new Point(4, navs[key].Location.Y + 9), 380);
            Motion.EnterPage(pages[key]);
            if (key == "settings" && settingsPanel != null) settingsPanel.Reload();
            if (key == "devices" && host != null) FillDevices(host.Devices);
            if (key == "sessions") LoadSessions();
            if (key == "diag") RunDiagnose();
        }

        // ---------------- home ----------------

        private Label lblRealId, lblOnline, lblHomeStatus, lblKernel, lblAccount;
        private Label lblStatus, lblRight;
        private TextBox txtPeer, txtPeerPass;
        private Button btnConnect, btnService, btnLogin;
        private ComboBox cboRecent;

        private void BuildHome() {
            var home = Page("home");
            PageTitle(home, "远程控制", "本机被控端常驻在线；输入伙伴的远程 ID 即可发起连接（原生内核 BNP/1）");

            // connect card
            var card = Card(home, 28, 92, 356, 340);
            var ct = Theme.L("发起远程连接", 10, Theme.Ink, true); ct.Location = new Point(24, 22); card.Controls.Add(ct);
            var idl = Theme.L("伙伴的远程 ID", 9.5f, Theme.Ink2, false); idl.Location = new Point(24, 62); card.Controls.Add(idl);
            txtPeer = Theme.Input("", 300); txtPeer.Location = new Point(24, 86); card.Controls.Add(txtPeer);
            var pwl = Theme.L("访问密码（对方设置时填写）", 9.5f, Theme.Ink2, false); pwl.Location = new Point(24, 128); card.Controls.Add(pwl);
            txtPeerPass = Theme.Input("", 300); txtPeerPass.Location = new Point(24, 152); txtPeerPass.PasswordChar = '*'; card.Controls.Add(txtPeerPass);
            var rcl = Theme.L("最近连接", 9.5f, Theme.Ink2, false); rcl.Location = new Point(24, 194); card.Controls.Add(rcl);
            cboRecent = Theme.Combo(new string[0], -1, 300); cboRecent.Location = new Point(24, 218);
            cboRecent.SelectedIndexChanged += (s, e) => { if (cboRecent.SelectedItem != null) txtPeer.Text = cboRecent.SelectedItem.ToString(); };
            card.Controls.Add(cboRecent);
            btnConnect = Theme.PrimaryBtn("连接远程桌面", 200, 40); btnConnect.Location = new Point(24, 264);
            btnConnect.Click += (s, e) => DoConnect(false); card.Controls.Add(btnConnect);
            var btnView = Theme.GhostBtn("仅查看", 90, 40); btnView.Location = new Point(234, 264);
            btnView.Click += (s, e) => DoConnect(true); card.Controls.Add(btnView);

            // host card
            var host = Card(home, 400, 92, 360, 340);
            var hl = Theme.L("本机远程 ID", 10, Theme.Muted, false); hl.Location = new Point(24, 22); host.Controls.Add(hl);
            lblRealId = Theme.L(Cfg.DeviceId, 30, Theme.Primary, true); lblRealId.Location = new Point(22, 44); host.Controls.Add(lblRealId);
            var copyBtn = Theme.GhostBtn("复制 ID", 84, 28); copyBtn.Location = new Point(258, 50);
            copyBtn.Click += (s, e) => { try { Clipboard.SetText(Cfg.DeviceId); Status("已复制远程 ID"); Motion.Toast(Controls["host"], "远程 ID 已复制到剪贴板", true); } catch { } };
            host.Controls.Add(copyBtn);
            lblOnline = Theme.L("● 正在连接…", 9.5f, Theme.Warn, true); lblOnline.Location = new Point(24, 92); host.Controls.Add(lblOnline);
            var div = new Label { Location = new Point(24, 124), Size = new Size(312, 1), BackColor = Theme.Line }; host.Controls.Add(div);
            var hsl = Theme.L("被控端服务", 10, Theme.Ink, true); hsl.Location = new Point(24, 136); host.Controls.Add(hsl);
            btnService = Theme.PrimaryBtn("启动被控端", 140, 34); btnService.Location = new Point(24, 162);
            btnService.Click += (s, e) => ToggleHost(); host.Controls.Add(btnService);
            lblHomeStatus = Theme.L("内核 BNP/1 · 原生协议栈", 8.5f, Theme.Muted, false);
            lblHomeStatus.Location = new Point(24, 206); lblHomeStatus.Size = new Size(310, 40); host.Controls.Add(lblHomeStatus);
            lblKernel = Theme.L("内核：garrorix Native Kernel BNP/1\n" +
                                "加密：RSA-2048 握手 + AES-256-CBC + HMAC-SHA256\n" +
                                "功能：控制 / 查看 / 锁定 / 文件 / 录屏 / 截图",
                8.5f, Theme.Ink2, false);
            lblKernel.Location = new Point(24, 244); lblKernel.Size = new Size(312, 70);
            host.Controls.Add(lblKernel);

            // account bar
            var acct = Card(home, 28, 92 + 340 + 16, 732, 92);
            lblAccount = Theme.L("", 9.5f, Theme.Ink2, false); lblAccount.Location = new Point(24, 16); lblAccount.Size = new Size(480, 60); acct.Controls.Add(lblAccount);
            btnLogin = Theme.PrimaryBtn("登录 / 注册", 120, 34); btnLogin.Location = new Point(580, 26);
            btnLogin.Click += (s, e) => ShowLogin(); acct.Controls.Add(btnLogin);
            var logout = Theme.GhostBtn("退出登录", 110, 34); logout.Location = new Point(450, 26);
            logout.Click += (s, e) => DoLogout(); acct.Controls.Add(logout);
        }

        private void ToggleHost() {
            if (host == null) return;
            Status("被控端常驻运行，无需手动启动；如需停止请退出程序");
        }

        private void RefreshRecent() {
            try {
                cboRecent.Items.Clear();
                foreach (var p in Cfg.RecentPeers.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    if (p.Trim() != "") cboRecent.Items.Add(p.Trim());
            } catch { }
        }

        private void RememberPeer(string peer) {
            var list = new List<string>();
            list.Add(peer);
            foreach (var p in Cfg.RecentPeers.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) {
                if (p.Trim() != "" && p.Trim() != peer && list.Count < 8) list.Add(p.Trim());
            }
            Cfg.RecentPeers = string.Join(",", list.ToArray());
            Cfg.Save();
            RefreshRecent();
        }

        private void DoConnect(bool viewOnly = false) {
            string peer = txtPeer.Text.Trim(), pass = txtPeerPass.Text;
            if (peer.Length < 4) { MessageBox.Show(this, "请填写伙伴的远程 ID"); return; }
            if (peer == Cfg.DeviceId) { MessageBox.Show(this, "不能连接本机，请填写伙伴的远程 ID"); return; }
            if (string.IsNullOrEmpty(Cfg.Token)) {
                MessageBox.Show(this, "请先在下方登录官网账号，服务端需要校验账号令牌。");
                return;
            }
            btnConnect.Enabled = false;
            Status("正在建立原生会话 …");
            new Thread(() => {
                var s = new ControllerSession();
                if (!s.Start(NativeCfg.Current.ServerHost, NativeCfg.Current.ServerPort,
                    Cfg.Token, "controller", Cfg.DeviceId, NativeCfg.Current.ConnectTimeout)) {
                    UI(() => { btnConnect.Enabled = true; Status("连接服务端失败：" + s.LastError);
                        MessageBox.Show(this, "连接服务端失败：" + s.LastError); });
                    return;
                }
                string mode = viewOnly ? "view" : NativeCfg.Current.DefaultMode;
                if (!s.ConnectTarget(peer, mode, pass != "" ? pass : NativeCfg.Current.SessionPassword, NativeCfg.Current.ConnectTimeout)) {
                    UI(() => { btnConnect.Enabled = true; Status("连接失败：" + s.LastError);
                        MessageBox.Show(this, "连接失败：" + s.LastError); });
                    s.Dispose();
                    return;
                }
                UI(() => {
                    btnConnect.Enabled = true;
                    RememberPeer(peer);
                    Status("会话已建立 #" + s.SessionId + " · " + mode);
                    var viewer = new RemoteViewerForm(s, peer, mode != "view");
                    viewer.Show(this);
                });
                NativeCfg.Log("connect", peer + " / " + mode + " / #" + s.SessionId);
            }) { IsBackground = true }.Start();
        }

        // ---------------- devices ----------------

        private DataGridView dgDevices, dgSessions;
        private TextBox txtDiag;

        private void BuildDevices() {
            var p = Page("devices");
            PageTitle(p, "我的设备", "实时在线设备来自自研服务端；点击「远程控制」可直接建会话");
            var refresh = Theme.PrimaryBtn("刷新", 90, 32); refresh.Location = new Point(28, 88);
            refresh.Click += (s, e) => { if (host != null) FillDevices(host.Devices); }; p.Controls.Add(refresh);
            var tip = Theme.L("提示：设备需运行 V1.0.0 客户端并登录同一账号", 9, Theme.Muted, false);
            tip.Location = new Point(130, 96); p.Controls.Add(tip);

            dgDevices = Grid(p, 28, 132, 732, 330);
            string[][] cols = new string[][] {
                new[] { "device_id", "远程 ID", "110" },
                new[] { "alias", "设备名称", "130" },
                new[] { "hostname", "主机名", "110" },
                new[] { "username", "账号", "90" },
                new[] { "os_version", "系统", "150" },
                new[] { "public_ip", "来源 IP", "110" },
                new[] { "last_seen", "最后活跃", "130" },
            };
            foreach (var c in cols) AddCol(dgDevices, c[0], c[1], int.Parse(c[2]));
            var connBtn = Theme.PrimaryBtn("远程控制", 110, 34); connBtn.Location = new Point(28, 476);
            connBtn.Click += (s, e) => ConnectSelected(false);
            p.Controls.Add(connBtn);
            var viewBtn = Theme.GhostBtn("远程查看", 110, 34); viewBtn.Location = new Point(148, 476);
            viewBtn.Click += (s, e) => ConnectSelected(true);
            p.Controls.Add(viewBtn);
            var fileBtn = Theme.GhostBtn("文件管理", 110, 34); fileBtn.Location = new Point(268, 476);
            fileBtn.Click += (s, e) => ConnectSelected(false, true);
            p.Controls.Add(fileBtn);
        }

        private DataGridView Grid(Panel p, int x, int y, int w, int h) {
            var pn = Card(p, x, y, w, h);
            var g = new DataGridView {
                Location = new Point(10, 10), Size = new Size(w - 20, h - 20), BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                ReadOnly = true, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None
            };
            pn.Controls.Add(g);
            return g;
        }

        private static void AddCol(DataGridView g, string name, string header, int width) {
            g.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header, DataPropertyName = name, Width = width });
        }

        private void FillDevices(List<Dictionary<string, object>> list) {
            try {
                var dt = new DataTable();
                foreach (var h in new[] { "device_id", "alias", "hostname", "username", "os_version", "public_ip", "last_seen" }) dt.Columns.Add(h);
                if (list != null) {
                    foreach (var d in list) {
                        DataRow r = dt.NewRow();
                        foreach (DataColumn c in dt.Columns) r[c.ColumnName] = d.ContainsKey(c.ColumnName) ? (d[c.ColumnName] ?? "").ToString() : "";
                        dt.Rows.Add(r);
                    }
                }
                dgDevices.DataSource = dt;
                lblOnline.Text = list != null && list.Count > 0 ? "● 已连接 · 在线设备 " + list.Count + " 台"
                    : (host != null && host.Online ? "● 已连接 · 暂无其它在线设备" : "● 离线");
                lblOnline.ForeColor = host != null && host.Online ? Theme.Ok : Theme.Warn;
            } catch { }
        }

        private string SelectedDevice() {
            if (dgDevices.CurrentRow == null || dgDevices.CurrentRow.Cells["device_id"].Value == null) return "";
            return dgDevices.CurrentRow.Cells["device_id"].Value.ToString();
        }

        private void ConnectSelected(bool viewOnly, bool filesOnly = false) {
            string dev = SelectedDevice();
            if (dev == "") { MessageBox.Show(this, "请先在设备列表中选择一台在线设备"); return; }
            new Thread(() => {
                var s = new ControllerSession();
                if (!s.Start(NativeCfg.Current.ServerHost, NativeCfg.Current.ServerPort,
                    Cfg.Token, "controller", Cfg.DeviceId, NativeCfg.Current.ConnectTimeout)) {
                    UI(() => MessageBox.Show(this, "连接服务端失败：" + s.LastError)); return;
                }
                if (!s.ConnectTarget(dev, viewOnly ? "view" : "control", "", 15)) {
                    UI(() => MessageBox.Show(this, "连接失败：" + s.LastError)); s.Dispose(); return;
                }
                UI(() => {
                    if (filesOnly) { new RemoteFileForm(s, dev).Show(this); return; }
                    new RemoteViewerForm(s, dev, !viewOnly).Show(this);
                });
            }) { IsBackground = true }.Start();
        }

        // ---------------- sessions ----------------

        private void BuildSessions() {
            var p = Page("sessions");
            PageTitle(p, "连接记录", "本机原生内核操作日志（%APPDATA%\\Beetle\\native\\）");
            dgSessions = Grid(p, 28, 92, 732, 400);
            AddCol(dgSessions, "time", "时间", 130);
            AddCol(dgSessions, "action", "动作", 150);
            AddCol(dgSessions, "detail", "详情", 440);
            var refresh = Theme.PrimaryBtn("刷新", 90, 32); refresh.Location = new Point(28, 502);
            refresh.Click += (s, e) => LoadSessions(); p.Controls.Add(refresh);
            var folder = Theme.GhostBtn("打开日志目录", 130, 32); folder.Location = new Point(130, 502);
            folder.Click += (s, e) => { try { Process.Start(NativeCfg.SaveDir); } catch { } }; p.Controls.Add(folder);
        }

        private void LoadSessions() {
            try {
                var dt = new DataTable();
                foreach (var h in new[] { "time", "action", "detail" }) dt.Columns.Add(h);
                var lines = new List<string>();
                string[] files = Directory.GetFiles(NativeCfg.SaveDir, "native-*.log");
                Array.Sort(files);
                Array.Reverse(files);
                foreach (var f in files) {
                    foreach (var ln in File.ReadAllLines(f, Encoding.UTF8)) lines.Add(ln);
                    if (lines.Count > 800) break;
                }
                lines.Reverse();
                foreach (var l in lines) {
                    var parts = l.Split('\t');
                    DataRow r = dt.NewRow();
                    r["time"] = parts.Length > 0 ? parts[0] : "";
                    r["action"] = parts.Length > 1 ? parts[1] : "";
                    r["detail"] = parts.Length > 2 ? parts[2] : "";
                    dt.Rows.Add(r);
                    if (dt.Rows.Count >= 300) break;
                }
                dgSessions.DataSource = dt;
            } catch { }
        }

        // ---------------- settings ----------------

        private void BuildSettings() {
            var p = Page("settings");
            PageTitle(p, "设置", "全部 7 组设置已内嵌到主界面，不再弹出独立窗口");
            settingsPanel = new SettingsPanel((text, ok) => Motion.Toast(Controls["host"], text, ok));
            p.Controls.Add(settingsPanel);
        }

        // ---------------- diagnose ----------------

        private void BuildDiag() {
            var p = Page("diag");
            PageTitle(p, "连接诊断", "检查官网账号、自研服务端端口、握手与内核状态");
            var pn = Card(p, 28, 92, 732, 420);
            txtDiag = new TextBox {
                Location = new Point(14, 14), Size = new Size(pn.Width - 28, pn.Height - 28), Multiline = true,
                ScrollBars = ScrollBars.Vertical, ReadOnly = true, Font = new Font("Consolas", 9),
                BackColor = Color.White, ForeColor = Theme.Ink2, BorderStyle = BorderStyle.None
            };
            pn.Controls.Add(txtDiag);
            var btn = Theme.PrimaryBtn("重新诊断", 110, 34); btn.Location = new Point(28, 522);
            btn.Click += (s, e) => RunDiagnose(); p.Controls.Add(btn);
        }

        private void RunDiagnose() {
            new Thread(() => {
                var sb = new StringBuilder();
                sb.AppendLine(Cfg.ProductName + " · 原生内核诊断");
                sb.AppendLine("──────────────────────────────────────────────");
                sb.AppendLine("内核        : garrorix Native Kernel BNP/1");
                sb.AppendLine("本机 ID     : " + Cfg.DeviceId);
                sb.AppendLine("本机名称    : " + Machine.Hostname + " / " + Machine.OS);
                sb.AppendLine("账号        : " + (Cfg.Token == "" ? "未登录" : Cfg.Username));
                sb.AppendLine("官网        : " + Cfg.Site);
                sb.AppendLine("服务端      : " + NativeCfg.Current.ServerHost + ":" + NativeCfg.Current.ServerPort);
                sb.AppendLine("加密        : " + (NativeCfg.Current.Encrypt
                    ? "启用（握手阶段强制）" : "设置项关闭（握手仍强制 RSA）"));
                sb.AppendLine();
                try {
                    using (var tc = new System.Net.Sockets.TcpClient()) {
                        var ar = tc.BeginConnect(NativeCfg.Current.ServerHost, NativeCfg.Current.ServerPort, null, null);
                        bool ok = ar.AsyncWaitHandle.WaitOne(3000);
                        sb.AppendLine("[1] 直连 " + NativeCfg.Current.ServerPort + " : " + (ok ? "可达" : "超时"));
                        if (ok) tc.EndConnect(ar);
                    }
                } catch (Exception ex) { sb.AppendLine("[1] 直连 : 失败 " + ex.Message); }
                try {
                    using (var tc = new System.Net.Sockets.TcpClient()) {
                        var ar = tc.BeginConnect(NativeCfg.Current.ServerHost, NativeCfg.Current.TunnelPort, null, null);
                        bool ok = ar.AsyncWaitHandle.WaitOne(3000);
                        sb.AppendLine("[2] 隧道端口 " + NativeCfg.Current.TunnelPort + " : " + (ok ? "可达" : "超时"));
                        if (ok) tc.EndConnect(ar);
                    }
                } catch (Exception ex) { sb.AppendLine("[2] 隧道端口 : 失败 " + ex.Message); }
                try {
                    string r = Http.Get(Cfg.Api("config.php"));
                    sb.AppendLine("[3] 官网 API : 可达（" + r.Length + " bytes）");
                } catch (Exception ex) { sb.AppendLine("[3] 官网 API : 不可达 " + ex.Message); }
                sb.AppendLine("[4] 被控服务 : " + (host != null && host.Online ? "在线（已注册到服务端）" : "离线"));
                if (host != null) sb.AppendLine("    最近错误 : " + (host.LastError == "" ? "无" : host.LastError));
                sb.AppendLine("[5] 在线设备 : " + (host == null ? 0 : host.Devices.Count) + " 台");
                try {
                    var g = new ScreenGrabber();
                    sb.AppendLine("[6] 屏幕抓取 : " + g.Bounds().Width + "x" + g.Bounds().Height + " / " +
                                  ScreenGrabber.Displays().Count + " 台显示器");
                    byte[] jpg = g.Snapshot(50);
                    sb.AppendLine("    抓屏输出 : " + jpg.Length + " bytes JPEG");
                } catch (Exception ex) { sb.AppendLine("[6] 屏幕抓取 : 失败 " + ex.Message); }
                sb.AppendLine();
                sb.AppendLine("提示：服务端默认 www.garrorix.example:21130；若 21130 未放行，客户端会自动改走 " +
                              NativeCfg.Current.TunnelPort + " 端口的隧道。本机联调请启动 " +
                              "garrorix-server.exe 并把地址改为 127.0.0.1。");
                UI(() => { txtDiag.Text = sb.ToString(); });
            }) { IsBackground = true }.Start();
        }

        private void BuildAbout() {
            var p = Page("about");
            PageTitle(p, "关于内核", "BNP/1 原生协议栈 · 传输 / 画面 / 输入 / 管理");
            string about =
                "garrorix Native Kernel (BNP/1)\n\n" +
                "· 传输：自定义二进制帧 + JSON 控制面，RSA-2048 握手封装账号令牌，\n  AES-256-CBC 加密 + HMAC-SHA256 完整性校验，服务端中继会话。\n" +
                "· 画面：Win32 GDI BitBlt 抓屏 → 分块差异检测 → JPEG 增量编码，\n  定期全帧关键帧；支持多显示器、画质/帧率/缩放可调。\n" +
                "· 输入：Win32 键鼠注入（mouse_event / keybd_event）。\n" +
                "· 管理：远程锁定、截图、MJPEG AVI 录屏、沙箱化文件管理与分片传输。\n" +
                "· 打通：服务端管理软件 + 网页控制台共用同一套管理 API，\n  账号体系沿用官网 PHP/MySQL 注册登录。\n" +
                "· 移动端：协议与接口已按平台无关设计，Android / iOS 后续接入。\n\n" +
                "客户端与服务端均由自有代码实现，协议、加密、画面编码全部在本机完成，\n运行时不依赖任何第三方远程控制组件。";
            var pn = Card(p, 28, 92, 732, 400);
            var box = new TextBox { Location = new Point(14, 14), Size = new Size(pn.Width - 28, pn.Height - 28), Multiline = true,
                ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = Theme.F(10), BackColor = Color.White, ForeColor = Theme.Ink2,
                BorderStyle = BorderStyle.None, Text = about };
            pn.Controls.Add(box);
        }

        // ---------------- device report ----------------

        private void ReportDevice(bool heartbeat) {
            if (string.IsNullOrEmpty(Cfg.Token)) return;
            string tok = Cfg.Token, id = Cfg.DeviceId, alias = NativeCfg.Current.Alias;
            new Thread(() => {
                try { DeviceReport.Post(tok, id, alias, heartbeat); } catch { }
            }) { IsBackground = true }.Start();
        }

        private void ShowLogin() {
            using (var f = new LoginForm()) {
                if (f.ShowDialog(this) == DialogResult.OK && f.Success) {
                    UpdateAccountUI();
                    ReportDevice(false);
                    Status("已登录：" + Cfg.Username + " · 本机已同步到官网设备列表");
                }
            }
        }
        private void UpdateAccountUI() {
            bool logged = Cfg.Token != "";
            lblAccount.Text = logged
                ? "当前账号：" + Cfg.Username + "\n设备与连接记录已与官网同步；服务端按账号隔离设备。"
                : "当前：未登录\n登录后可管理自己账号下的设备，并跨客户端 / 网页端统一查看。";
            if (sideUser != null) sideUser.Text = logged ? "● " + Cfg.Username : "● 未登录";
            btnLogin.Text = logged ? "切换账号" : "登录 / 注册";
        }
        private void DoLogout() {
            if (Cfg.Token == "") { ShowLogin(); return; }
            try { Http.Post(Cfg.Api("auth.php?action=logout"), new Dictionary<string, string> { { "token", Cfg.Token } }); } catch { }
            Cfg.Token = ""; Cfg.Username = ""; Cfg.Save();
            UpdateAccountUI();
            Status("已退出登录");
        }

        // ---------------- tray ----------------

        private void BuildTray() {
            tray = new NotifyIcon();
            try { tray.Icon = new Icon(Path.Combine(Cfg.AppDir, "beetle.ico")); } catch { tray.Icon = SystemIcons.Application; }
            tray.Text = Cfg.ProductName; tray.Visible = true;
            tray.DoubleClick += (s, e) => { Show(); WindowState = FormWindowState.Normal; BringToFront(); };
            var cm = new ContextMenuStrip();
            cm.Items.Add("打开主界面", null, (s, e) => { Show(); WindowState = FormWindowState.Normal; });
            cm.Items.Add("设置", null, (s, e) => { Show(); WindowState = FormWindowState.Normal; BringToFront(); SwitchPage("settings"); });
            cm.Items.Add("网页控制台（账号设备 / 远程控制）", null, (s, e) => { try { Process.Start(Cfg.Web("console.php")); } catch { } });
            cm.Items.Add("官网后台（管理员）", null, (s, e) => { try { Process.Start(Cfg.Web("admin/")); } catch { } });
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add("退出", null, (s, e) => { allowClose = true; Close(); });
            tray.ContextMenuStrip = cm;
        }

        protected override void OnFormClosed(FormClosedEventArgs e) {
            base.OnFormClosed(e);
            if (tray != null) tray.Visible = false;
            if (reportTimer != null) { try { reportTimer.Stop(); reportTimer.Dispose(); } catch { } }
            try { if (host != null) host.Dispose(); } catch { }
        }
    }
}
