using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Beetle.Native {
    // ------------------------------------------------------------- Settings
    public sealed class SettingsPanel : Panel {
        private static readonly string[] Names = { "基本设置", "连接设置", "显示设置", "键鼠设置",
                                                    "快捷键设置", "安全设置", "网络设置" };
        private readonly Button[] segBtns = new Button[Names.Length];
        private readonly Panel[] groups = new Panel[Names.Length];
        private SmoothPanel segBar, content, foot, segIndicator;
        private int activeGroup = 0;

        private NativeCfg c;
        private readonly Action<string, bool> toast;

        // controls
        private CheckBox chkAutoStart, chkMin, chkTray, chkUpdate, chkUnattended, chkNotify;
        private TextBox txtAlias, txtUnattendedPwd;
        private CheckBox chkConfirm, chkReconnect, chkDirect;
        private TextBox txtTimeout, txtReconnect, txtMaxSessions, txtSessionPwd;
        private ComboBox cboMode;
        private TextBox txtQuality, txtFps, txtTile, txtKeyframe;
        private ComboBox cboScale, cboMonitor;
        private CheckBox chkCursor, chkHideToolbar, chkSmooth;
        private CheckBox chkKeyboard, chkMouse, chkBlockLocal, chkMouseSmooth;
        private TextBox txtWheel, txtDblClick;
        private ComboBox cboKeyMap;
        private TextBox txtHkFull, txtHkShot, txtHkRecord, txtHkFiles, txtHkLock, txtHkClose, txtHkMonitor;
        private CheckBox chkEncrypt, chkFile, chkClipboard, chkLock, chkRecord, chkSameAccount, chkLog;
        private TextBox txtAccessPwd, txtFileRoot;
        private TextBox txtHost, txtPort, txtAdminPort, txtKeepalive, txtBandwidth, txtBridgeKey;
        private CheckBox chkTls;

        public SettingsPanel(Action<string, bool> onToast) {
            toast = onToast; c = NativeCfg.Current;
            DoubleBuffered = true;
            Location = new Point(0, 76); Size = new Size(790, 488); BackColor = Theme.Bg;
            BuildTabs();
            BuildGroups();
            BuildFoot();
            SelectGroup(0, true);
        }

        private void BuildTabs() {
            segBar = new SmoothPanel { Location = new Point(28, 8), Size = new Size(732, 40),
                                       Radius = 10, Shadow = true, FillColor = Color.White };
            Controls.Add(segBar);
            for (int i = 0; i < Names.Length; i++) {
                int idx = i;
                var b = new Button { Text = Names[i], Font = Theme.F(9.5f),
                    ForeColor = Theme.Ink2, BackColor = Color.White, FlatStyle = FlatStyle.Flat,
                    Size = new Size(100, 30), Location = new Point(8 + i * 103, 5),
                    Cursor = Cursors.Hand };
                b.FlatAppearance.BorderSize = 0;
                b.Click += (s, e) => SelectGroup(idx, false);
                Motion.AttachHover(b,
                    () => activeGroup == idx ? SegActive : Color.White,
                    () => activeGroup == idx ? SegHover  : SegPlainHover,
                    () => SegPressed);
                segBtns[i] = b; segBar.Controls.Add(b);
            }
            // 底部 indicator：用自绘圆角面板实现
            segIndicator = new SmoothPanel { Size = new Size(60, 3), Radius = 2,
                                              Shadow = false, FillColor = Theme.Primary,
                                              BorderColor = Theme.Primary,
                                              Location = new Point(28, 33) };
            segBar.Controls.Add(segIndicator);
            segIndicator.BringToFront();
        }

        private static readonly Color SegActive     = Color.FromArgb(232, 240, 255);
        private static readonly Color SegHover      = Color.FromArgb(222, 233, 255);
        private static readonly Color SegPlainHover = Color.FromArgb(243, 247, 253);
        private static readonly Color SegPressed    = Color.FromArgb(210, 226, 252);

        private void SelectGroup(int i, bool instant) {
            if (i < 0 || i >= groups.Length) return;
            activeGroup = i;
            for (int k = 0; k < groups.Length; k++) {
                if (groups[k] == null) continue;
                groups[k].Visible = (k == i);
                segBtns[k].ForeColor = (k == i) ? Theme.Primary : Theme.Ink2;
                segBtns[k].Font = (k == i) ? Theme.FB(9.5f) : Theme.F(9.5f);
                if (instant)
                    segBtns[k].BackColor = (k == i) ? SegActive : Color.White;
                else
                    Motion.Tint(segBtns[k], (k == i) ? SegActive : Color.White, 220);
            }
            var target = new Point(8 + i * 103 + 20, 33);
            if (instant) segIndicator.Location = target;
            else Motion.SlideTo(segIndicator, target, 380);
            if (!instant) Motion.EnterPage(groups[i]);
        }

        private void BuildGroups() {
            content = new SmoothPanel { Location = new Point(28, 58), Size = new Size(732, 368),
                                        Radius = 12, Shadow = true, FillColor = Color.White };
            Controls.Add(content);
            PageBuilder[] builders = new PageBuilder[] {
                BuildBasic, BuildConnect, BuildDisplay, BuildKeyboard, BuildHotkeys, BuildSecurity, BuildNetwork };
            for (int i = 0; i < builders.Length; i++) {
                var p = new Panel { Location = new Point(8, 8), Size = new Size(716, 352),
                                    BackColor = Color.White, AutoScroll = true, Visible = (i == 0) };
                int y = 14;
                builders[i](p, ref y);
                groups[i] = p;
                content.Controls.Add(p);
            }
        }

        private delegate void PageBuilder(Panel p, ref int y);

        // ------- a section heading + row helpers
        private void Section(Panel p, ref int y, string text) {
            var l = Theme.L(text, 10f, Theme.Primary, true);
            l.Location = new Point(24, y); p.Controls.Add(l);
            var line = new Panel { Location = new Point(24, y + 22), Size = new Size(668, 1),
                                   BackColor = Theme.Line };
            p.Controls.Add(line);
            y += 32;
        }

        private void Row(Panel p, ref int y, string label, Control ctl, string tip) {
            var l = Theme.L(label, 9.5f, Theme.Ink2, false);
            l.Location = new Point(28, y + 4); l.Size = new Size(186, 20); p.Controls.Add(l);
            ctl.Location = new Point(220, y); p.Controls.Add(ctl);
            if (tip != "") {
                var t = Theme.L(tip, 8f, Theme.Muted, false);
                t.Location = new Point(220, y + 28); t.Size = new Size(470, 18); p.Controls.Add(t);
                y += 52;
            } else y += 36;
        }

        // -------------------------------------------------------------- pages
        private void BuildBasic(Panel p, ref int y) {
            Section(p, ref y, "启动与运行");
            chkAutoStart = Theme.Check("开机自动启动", c.AutoStart);  Row(p, ref y, "开机自启", chkAutoStart, "");
            chkMin = Theme.Check("启动时最小化到托盘", c.StartMinimized); Row(p, ref y, "启动方式", chkMin, "");
            chkTray = Theme.Check("关闭窗口时最小化到托盘（不退出被控服务）", c.TrayOnClose); Row(p, ref y, "关闭行为", chkTray, "");
            chkUpdate = Theme.Check("自动检查官网更新", c.AutoUpdate); Row(p, ref y, "自动更新", chkUpdate, "");

            Section(p, ref y, "本机标识与无人值守");
            txtAlias = Theme.Input(c.Alias, 300); Row(p, ref y, "本机设备别名", txtAlias, "留空则使用主机名，显示在设备列表中");
            chkUnattended = Theme.Check("允许无人值守访问（不弹确认框）", c.AllowUnattended); Row(p, ref y, "无人值守", chkUnattended, "");
            txtUnattendedPwd = Theme.Input(c.UnattendedPassword, 300); txtUnattendedPwd.PasswordChar = '*';
            Row(p, ref y, "无人值守密码", txtUnattendedPwd, "连接方需填写相同密码才能建立控制会话");
            chkNotify = Theme.Check("有人连接时显示气泡提示", c.NotifyOnConnect); Row(p, ref y, "连接提醒", chkNotify, "");
        }

        private void BuildConnect(Panel p, ref int y) {
            Section(p, ref y, "会话策略");
            chkConfirm = Theme.Check("连接请求需本机确认", c.RequireConfirm); Row(p, ref y, "接入确认", chkConfirm, "");
            txtTimeout = Theme.Input(c.ConnectTimeout.ToString(), 100); Row(p, ref y, "连接超时（秒）", txtTimeout, "");
            chkReconnect = Theme.Check("断线后自动重连服务端", c.AutoReconnect); Row(p, ref y, "自动重连", chkReconnect, "");
            txtReconnect = Theme.Input(c.ReconnectInterval.ToString(), 100); Row(p, ref y, "重连间隔（秒）", txtReconnect, "");
            txtMaxSessions = Theme.Input(c.MaxSessions.ToString(), 100); Row(p, ref y, "最大并发会话数", txtMaxSessions, "");
            cboMode = Theme.Combo(new string[] { "控制模式", "查看模式" }, c.DefaultMode == "view" ? 1 : 0, 180);
            Row(p, ref y, "默认连接方式", cboMode, "");
            txtSessionPwd = Theme.Input(c.SessionPassword, 300); txtSessionPwd.PasswordChar = '*';
            Row(p, ref y, "会话密码", txtSessionPwd, "发起连接时携带，供被控端口令校验");
            chkDirect = Theme.Check("优先尝试局域网直连（BNP/1 默认全部经服务端中继）", c.PreferDirect);
            Row(p, ref y, "P2P 优先", chkDirect, "保留开关：直连通道将在后续版本启用");
        }

        private void BuildDisplay(Panel p, ref int y) {
            Section(p, ref y, "画面质量");
            txtQuality = Theme.Input(c.Quality.ToString(), 100); Row(p, ref y, "JPEG 画质（10~95）", txtQuality, "越高越清晰、带宽越大");
            txtFps = Theme.Input(c.Fps.ToString(), 100); Row(p, ref y, "目标帧率（1~30）", txtFps, "");
            txtTile = Theme.Input(c.TileSize.ToString(), 100); Row(p, ref y, "分块大小（像素）", txtTile, "增量传输的分块边长，常用 64 / 128 / 256");
            txtKeyframe = Theme.Input(c.KeyframeInterval.ToString(), 100); Row(p, ref y, "关键帧间隔（帧）", txtKeyframe, "定期发全帧，防止画面残留");
            Section(p, ref y, "显示方式");
            cboScale = Theme.Combo(new string[] { "自适应窗口", "100%", "75%", "50%" },
                                   c.ScaleMode == "100" ? 1 : c.ScaleMode == "75" ? 2 : c.ScaleMode == "50" ? 3 : 0, 180);
            Row(p, ref y, "缩放模式", cboScale, "");
            cboMonitor = Theme.Combo(new string[] { "全部显示器", "显示器 1", "显示器 2", "显示器 3" },
                                     c.MonitorIndex < 0 ? 0 : Math.Min(3, c.MonitorIndex + 1), 180);
            Row(p, ref y, "被控端显示器", cboMonitor, "");
            chkCursor = Theme.Check("抓取并显示远端鼠标指针", c.ShowRemoteCursor); Row(p, ref y, "远端鼠标", chkCursor, "");
            chkHideToolbar = Theme.Check("全屏时隐藏工具栏", c.HideToolbarFullscreen); Row(p, ref y, "全屏工具栏", chkHideToolbar, "");
            chkSmooth = Theme.Check("缩放时平滑插值", c.SmoothScaling); Row(p, ref y, "平滑缩放", chkSmooth, "");
        }

        private void BuildKeyboard(Panel p, ref int y) {
            Section(p, ref y, "输入权限");
            chkKeyboard = Theme.Check("允许远端键盘控制", c.AllowKeyboard); Row(p, ref y, "键盘", chkKeyboard, "");
            chkMouse = Theme.Check("允许远端鼠标控制", c.AllowMouse); Row(p, ref y, "鼠标", chkMouse, "");
            chkBlockLocal = Theme.Check("被控时屏蔽本机输入", c.BlockLocalInput); Row(p, ref y, "本机输入", chkBlockLocal, "需管理员权限，后续版本配合驱动实现");

            Section(p, ref y, "输入参数");
            txtWheel = Theme.Input(c.WheelStep.ToString(), 100); Row(p, ref y, "滚轮步长", txtWheel, "");
            chkMouseSmooth = Theme.Check("合并高频鼠标移动事件", c.MouseSmoothing); Row(p, ref y, "鼠标平滑", chkMouseSmooth, "");
            cboKeyMap = Theme.Combo(new string[] { "兼容映射", "原样虚拟键" },
                                    c.KeyMap == "raw" ? 1 : 0, 180);
            Row(p, ref y, "键盘映射", cboKeyMap, "");
            txtDblClick = Theme.Input(c.DoubleClickMs.ToString(), 100); Row(p, ref y, "双击判定（毫秒）", txtDblClick, "");
        }

        private void BuildHotkeys(Panel p, ref int y) {
            Section(p, ref y, "在远程桌面窗口内生效（格式如 Ctrl+Alt+F）");
            txtHkFull = Theme.Input(c.HkFullscreen, 200); Row(p, ref y, "切换全屏", txtHkFull, "");
            txtHkShot = Theme.Input(c.HkScreenshot, 200); Row(p, ref y, "远程截图", txtHkShot, "");
            txtHkRecord = Theme.Input(c.HkRecord, 200); Row(p, ref y, "开始/停止录屏", txtHkRecord, "");
            txtHkFiles = Theme.Input(c.HkFiles, 200); Row(p, ref y, "打开文件管理", txtHkFiles, "");
            txtHkLock = Theme.Input(c.HkLock, 200); Row(p, ref y, "锁定远端", txtHkLock, "");
            txtHkClose = Theme.Input(c.HkClose, 200); Row(p, ref y, "关闭会话", txtHkClose, "");
            txtHkMonitor = Theme.Input(c.HkMonitor, 200); Row(p, ref y, "切换显示器", txtHkMonitor, "");
        }

        private void BuildSecurity(Panel p, ref int y) {
            Section(p, ref y, "传输与访问");
            chkEncrypt = Theme.Check("启用 AES-256-CBC + HMAC-SHA256 传输加密", c.Encrypt);
            Row(p, ref y, "传输加密", chkEncrypt, "握手使用 RSA-2048 封装令牌，之后所有帧加密并校验完整性");
            txtAccessPwd = Theme.Input(c.AccessPassword, 300); txtAccessPwd.PasswordChar = '*';
            Row(p, ref y, "被控访问密码", txtAccessPwd, "非空时，对端连接必须携带相同密码");
            chkSameAccount = Theme.Check("仅允许同一官网账号下的设备连接", c.SameAccountOnly);
            Row(p, ref y, "账号隔离", chkSameAccount, "服务端按 user_id 校验，管理员账号可跨账号管理");

            Section(p, ref y, "功能授权");
            chkFile = Theme.Check("允许远程文件管理与传输", c.AllowFile); Row(p, ref y, "文件", chkFile, "");
            txtFileRoot = Theme.Input(c.FileRoot, 300); Row(p, ref y, "文件访问根目录", txtFileRoot, "留空为用户目录；路径越界一律拒绝（沙箱）");
            chkClipboard = Theme.Check("允许剪贴板同步", c.AllowClipboard); Row(p, ref y, "剪贴板", chkClipboard, "");
            chkLock = Theme.Check("允许远程锁定本机工作站", c.AllowLock); Row(p, ref y, "远程锁定", chkLock, "");
            chkRecord = Theme.Check("允许远程录屏", c.AllowRecord); Row(p, ref y, "远程录屏", chkRecord, "");
            chkLog = Theme.Check("记录远程操作日志", c.LogActions); Row(p, ref y, "操作审计", chkLog, "日志写入 %APPDATA%\\Beetle\\native\\");
        }

        private void BuildNetwork(Panel p, ref int y) {
            Section(p, ref y, "自研服务端（BNP/1）");
            txtHost = Theme.Input(c.ServerHost, 300); Row(p, ref y, "服务端地址", txtHost, "默认 www.remote-service.example；本机联调可填 127.0.0.1");
            txtPort = Theme.Input(c.ServerPort.ToString(), 120); Row(p, ref y, "信令/中继端口", txtPort, "默认 21130；不通时走 80 端口隧道");
            txtAdminPort = Theme.Input(c.WebAdminPort.ToString(), 120); Row(p, ref y, "管理 API 端口", txtAdminPort, "默认 21121，仅本机监听，PHP 网关与管理软件使用");
            txtBridgeKey = Theme.Input(c.BridgeKey, 300); Row(p, ref y, "网页端桥接密钥", txtBridgeKey, "必须与服务端 server.ini、PHP 配置一致");

            Section(p, ref y, "链路");
            txtKeepalive = Theme.Input(c.Keepalive.ToString(), 120); Row(p, ref y, "心跳间隔（秒）", txtKeepalive, "");
            txtBandwidth = Theme.Input(c.BandwidthKbps.ToString(), 120); Row(p, ref y, "带宽上限（Kbps，0=不限）", txtBandwidth, "");
            chkTls = Theme.Check("官网 API 使用 HTTPS", c.UseTlsToSite); Row(p, ref y, "官网协议", chkTls, "");
        }

        private void BuildFoot() {
            foot = new SmoothPanel { Location = new Point(28, 436), Size = new Size(732, 44),
                                     Radius = 12, Shadow = true, FillColor = Color.White };
            var note = Theme.L("所有设置即时写入 native-settings.ini；修改服务端地址后会自动断线重连", 8.5f, Theme.Muted, false);
            note.Location = new Point(18, 15); note.Size = new Size(450, 20); foot.Controls.Add(note);
            Button btnReload = Theme.GhostBtn("重新载入", 100, 32); btnReload.Location = new Point(510, 6);
            btnReload.Click += (s, e) => { Reload(); if (toast != null) toast("已重新载入已保存的设置", true); };
            Motion.AttachHover(btnReload, Color.White, Color.FromArgb(243, 247, 253),
                                            Color.FromArgb(226, 235, 250));
            foot.Controls.Add(btnReload);
            Button btnSave = Theme.PrimaryBtn("保存设置", 106, 32); btnSave.Location = new Point(618, 6);
            btnSave.Click += (s, e) => { Save(); };
            Motion.AttachHover(btnSave, Theme.Primary, Color.FromArgb(62, 124, 246), Theme.PrimaryDark);
            foot.Controls.Add(btnSave);
            Controls.Add(foot);
        }

        private static int Int(TextBox t, int def) { int v; return int.TryParse(t.Text.Trim(), out v) ? v : def; }

        private void Save() {
            // basic
            c.AutoStart = chkAutoStart.Checked; c.StartMinimized = chkMin.Checked;
            c.TrayOnClose = chkTray.Checked; c.AutoUpdate = chkUpdate.Checked;
            c.Alias = txtAlias.Text.Trim();
            c.AllowUnattended = chkUnattended.Checked; c.UnattendedPassword = txtUnattendedPwd.Text;
            c.NotifyOnConnect = chkNotify.Checked;
            // connect
            c.RequireConfirm = chkConfirm.Checked; c.ConnectTimeout = Int(txtTimeout, 12);
            c.AutoReconnect = chkReconnect.Checked; c.ReconnectInterval = Int(txtReconnect, 5);
            c.MaxSessions = Int(txtMaxSessions, 4); c.DefaultMode = cboMode.SelectedIndex == 1 ? "view" : "control";
            c.SessionPassword = txtSessionPwd.Text; c.PreferDirect = chkDirect.Checked;
            // display
            c.Quality = Math.Max(10, Math.Min(95, Int(txtQuality, 65)));
            c.Fps = Math.Max(1, Math.Min(30, Int(txtFps, 12)));
            c.TileSize = Math.Max(32, Math.Min(512, Int(txtTile, 128)));
            c.KeyframeInterval = Math.Max(5, Math.Min(600, Int(txtKeyframe, 60)));
            c.ScaleMode = cboScale.SelectedIndex == 1 ? "100" : cboScale.SelectedIndex == 2 ? "75" :
                          cboScale.SelectedIndex == 3 ? "50" : "fit";
            c.MonitorIndex = cboMonitor.SelectedIndex <= 0 ? -1 : cboMonitor.SelectedIndex - 1;
            c.ShowRemoteCursor = chkCursor.Checked; c.HideToolbarFullscreen = chkHideToolbar.Checked;
            c.SmoothScaling = chkSmooth.Checked;
            // keyboard
            c.AllowKeyboard = chkKeyboard.Checked; c.AllowMouse = chkMouse.Checked;
            c.BlockLocalInput = chkBlockLocal.Checked;
            c.WheelStep = Int(txtWheel, 120); c.MouseSmoothing = chkMouseSmooth.Checked;
            c.KeyMap = cboKeyMap.SelectedIndex == 1 ? "raw" : "compatible";
            c.DoubleClickMs = Int(txtDblClick, 250);
            // hotkeys
            c.HkFullscreen = txtHkFull.Text.Trim(); c.HkScreenshot = txtHkShot.Text.Trim();
            c.HkRecord = txtHkRecord.Text.Trim(); c.HkFiles = txtHkFiles.Text.Trim();
            c.HkLock = txtHkLock.Text.Trim(); c.HkClose = txtHkClose.Text.Trim();
            c.HkMonitor = txtHkMonitor.Text.Trim();
            // security
            c.Encrypt = chkEncrypt.Checked; c.AccessPassword = txtAccessPwd.Text;
            c.SameAccountOnly = chkSameAccount.Checked;
            c.AllowFile = chkFile.Checked; c.FileRoot = txtFileRoot.Text.Trim();
            c.AllowClipboard = chkClipboard.Checked; c.AllowLock = chkLock.Checked;
            c.AllowRecord = chkRecord.Checked; c.LogActions = chkLog.Checked;
            // network
            c.ServerHost = txtHost.Text.Trim(); c.ServerPort = Int(txtPort, 21130);
            c.WebAdminPort = Int(txtAdminPort, 21121);
            c.BridgeKey = txtBridgeKey.Text.Trim();
            c.Keepalive = Int(txtKeepalive, 20); c.BandwidthKbps = Int(txtBandwidth, 0);
            c.UseTlsToSite = chkTls.Checked;
            // 若勾选 HTTPS，同步官网站点地址
            if (c.UseTlsToSite && Cfg.Site.StartsWith("http://"))
                Cfg.Site = "https://" + Cfg.Site.Substring(7);

            NativeCfg.Save();
            Cfg.Save();
            NativeCfg.Log("settings", "保存设置 / " + c.ServerHost + ":" + c.ServerPort);
            Reload();
            if (toast != null) toast("设置已保存 · 下一帧 / 下次连接起生效", true);
        }

        public void Reload() {
            c = NativeCfg.Current;
            chkAutoStart.Checked = c.AutoStart; chkMin.Checked = c.StartMinimized;
            chkTray.Checked = c.TrayOnClose; chkUpdate.Checked = c.AutoUpdate;
            txtAlias.Text = c.Alias; chkUnattended.Checked = c.AllowUnattended;
            txtUnattendedPwd.Text = c.UnattendedPassword; chkNotify.Checked = c.NotifyOnConnect;
            chkConfirm.Checked = c.RequireConfirm; txtTimeout.Text = c.ConnectTimeout.ToString();
            chkReconnect.Checked = c.AutoReconnect; txtReconnect.Text = c.ReconnectInterval.ToString();
            txtMaxSessions.Text = c.MaxSessions.ToString();
            cboMode.SelectedIndex = c.DefaultMode == "view" ? 1 : 0;
            txtSessionPwd.Text = c.SessionPassword; chkDirect.Checked = c.PreferDirect;
            txtQuality.Text = c.Quality.ToString(); txtFps.Text = c.Fps.ToString();
            txtTile.Text = c.TileSize.ToString(); txtKeyframe.Text = c.KeyframeInterval.ToString();
            cboScale.SelectedIndex = c.ScaleMode == "100" ? 1 : c.ScaleMode == "75" ? 2 :
                                     c.ScaleMode == "50" ? 3 : 0;
            cboMonitor.SelectedIndex = c.MonitorIndex < 0 ? 0 : Math.Min(3, c.MonitorIndex + 1);
            chkCursor.Checked = c.ShowRemoteCursor; chkHideToolbar.Checked = c.HideToolbarFullscreen;
            chkSmooth.Checked = c.SmoothScaling;
            chkKeyboard.Checked = c.AllowKeyboard; chkMouse.Checked = c.AllowMouse;
            chkBlockLocal.Checked = c.BlockLocalInput;
            txtWheel.Text = c.WheelStep.ToString(); chkMouseSmooth.Checked = c.MouseSmoothing;
            cboKeyMap.SelectedIndex = c.KeyMap == "raw" ? 1 : 0;
            txtDblClick.Text = c.DoubleClickMs.ToString();
            txtHkFull.Text = c.HkFullscreen; txtHkShot.Text = c.HkScreenshot;
            txtHkRecord.Text = c.HkRecord; txtHkFiles.Text = c.HkFiles;
            txtHkLock.Text = c.HkLock; txtHkClose.Text = c.HkClose;
            txtHkMonitor.Text = c.HkMonitor;
            chkEncrypt.Checked = c.Encrypt; txtAccessPwd.Text = c.AccessPassword;
            chkSameAccount.Checked = c.SameAccountOnly;
            chkFile.Checked = c.AllowFile; txtFileRoot.Text = c.FileRoot;
            chkClipboard.Checked = c.AllowClipboard; chkLock.Checked = c.AllowLock;
            chkRecord.Checked = c.AllowRecord; chkLog.Checked = c.LogActions;
            txtHost.Text = c.ServerHost; txtPort.Text = c.ServerPort.ToString();
            txtAdminPort.Text = c.WebAdminPort.ToString(); txtBridgeKey.Text = c.BridgeKey;
            txtKeepalive.Text = c.Keepalive.ToString(); txtBandwidth.Text = c.BandwidthKbps.ToString();
            chkTls.Checked = c.UseTlsToSite;
        }
    }
}
