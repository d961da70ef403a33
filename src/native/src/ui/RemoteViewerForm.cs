using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace Beetle.Native {
    public class RemoteViewerForm : Form {
        private readonly ControllerSession session;
        private readonly string peer;
        private readonly bool control;
        private readonly NativeCfg c = NativeCfg.Current;
        private readonly Panel bar, scroller;
        private readonly PictureBox canvas;
        private readonly Label lblInfo;
        private readonly object sync = new object();
        private readonly Timer moveTimer = new Timer { Interval = 30 }, recTimer = new Timer();
        private readonly HashSet<int> keysDown = new HashSet<int>();
        private Bitmap screen;
        private float scale = 1;
        private Point offset;
        private MouseEventArgs pendingMove;
        private DateTime lastDown = DateTime.MinValue;
        private MouseButtons lastBtn;
        private bool swallowUp, full, closing;
        private int monitor;
        private AviWriter avi;

        public RemoteViewerForm(ControllerSession session, string peer, bool control) {
            this.session = session; this.peer = peer; this.control = control; monitor = c.MonitorIndex;
            Text = Cfg.ProductName + " · " + peer + (control ? " · 远程控制" : " · 仅查看"); Size = new Size(1100, 760); BackColor = Color.Black; KeyPreview = true;
            bar = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Theme.Bg };
            int x = 8;
            foreach (var a in new[] { "全屏", "截图", "录屏", "文件", "锁定", "显示器", "断开" }) {
                var b = Theme.GhostBtn(a, 64, 30); b.Location = new Point(x, 5); b.TabStop = false;
                string act = a; b.Click += (s, e) => Do(act); bar.Controls.Add(b); x += 70;
            }
            lblInfo = Theme.L("正在等待画面 …", 9, Theme.Ink2, false); lblInfo.Location = new Point(x + 10, 12); bar.Controls.Add(lblInfo);
            scroller = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.Black };
            canvas = new PictureBox { BackColor = Color.Black, Size = new Size(1, 1) };
            canvas.Paint += Draw;
            scroller.Controls.Add(canvas); Controls.Add(scroller); Controls.Add(bar);
            moveTimer.Tick += (s, e) => FlushMove();
            recTimer.Tick += (s, e) => { lock (sync) if (avi != null && screen != null) using (var f = new Bitmap(screen, avi.Width, avi.Height)) avi.AddFrame(ScreenGrabber.Jpeg(f, c.Quality)); };
            if (control) {
                canvas.MouseMove += (s, e) => { if (c.MouseSmoothing) pendingMove = e; else Mouse("move", e, 0); };
                canvas.MouseDown += (s, e) => {
                    FlushMove();
                    bool dbl = e.Button == lastBtn && (DateTime.Now - lastDown).TotalMilliseconds <= c.DoubleClickMs;
                    lastDown = dbl ? DateTime.MinValue : DateTime.Now; lastBtn = e.Button; swallowUp = dbl;
                    Mouse(dbl ? "dbl" : "down", e, 0);
                };
                canvas.MouseUp += (s, e) => { FlushMove(); if (swallowUp) swallowUp = false; else Mouse("up", e, 0); };
                MouseWheel += (s, e) => { var p = canvas.PointToClient(Cursor.Position); Mouse("wheel", new MouseEventArgs(e.Button, 0, p.X, p.Y, e.Delta), e.Delta * c.WheelStep / 120); };
                KeyUp += (s, e) => { int vk = Vk(e.KeyCode); if (keysDown.Remove(vk)) session.Send(Bnp.M("t", "key", "vk", vk, "down", false)); e.Handled = true; };
                Activated += (s, e) => { try { if (Clipboard.ContainsText()) session.Send(Bnp.M("t", "clip", "text", Clipboard.GetText())); } catch { } };
                moveTimer.Start();
            }
            Resize += (s, e) => Fit();
            FormClosed += (s, e) => { closing = true; moveTimer.Stop(); StopRecord(); session.OnMessage -= OnMessage; session.Dispose(); };
            session.OnMessage += OnMessage;
            session.Send(Bnp.M("t", "start", "quality", c.Quality, "fps", c.Fps, "tile", c.TileSize, "keyframe", c.KeyframeInterval, "monitor", c.MonitorIndex, "cursor", c.ShowRemoteCursor));
        }

        private void UI(Action a) { try { if (!IsDisposed) BeginInvoke(a); } catch { } }
        private void Info(string text) { lblInfo.Text = text; }

        private void OnMessage(Dictionary<string, object> h, byte[] body) {
            string t = Bnp.S(h, "t");
            if (t == "frame") {
                int w = Bnp.I(h, "w"), ht = Bnp.I(h, "h"), off = 0; bool resized;
                lock (sync) {
                    resized = screen == null || screen.Width != w || screen.Height != ht;
                    if (resized) { if (screen != null) screen.Dispose(); screen = new Bitmap(w, ht); }
                    using (var g = Graphics.FromImage(screen))
                        foreach (object[] tl in (object[])h["tiles"]) {
                            int len = Convert.ToInt32(tl[4]);
                            using (var ms = new MemoryStream(body, off, len)) using (var img = Image.FromStream(ms))
                                g.DrawImage(img, new Rectangle(Convert.ToInt32(tl[0]), Convert.ToInt32(tl[1]), Convert.ToInt32(tl[2]), Convert.ToInt32(tl[3])));
                            off += len;
                        }
                }
                UI(() => { if (resized) { Fit(); if (avi == null) Info(w + " x " + ht); } canvas.Invalidate(); });
            } else if (t == "result") UI(() => Result(h));
            else if (t == "close") UI(() => { if (!closing) Close(); });
        }

        private void Result(Dictionary<string, object> h) {
            string what = Bnp.S(h, "what"), msg = Bnp.S(h, "msg"); bool ok = Bnp.B(h, "ok");
            if (what == "record" && ok) { StartRecord(); return; }
            if (what == "monitor" && !ok) { monitor = -1; session.Send(Bnp.M("t", "monitor", "i", -1)); msg = "全部显示器"; ok = true; }
            Info((ok ? "" : "对方拒绝：") + msg);
        }

        private void Fit() {
            lock (sync) {
                if (screen == null) return;
                int pct; bool fit = !int.TryParse(c.ScaleMode, out pct);
                canvas.Dock = fit ? DockStyle.Fill : DockStyle.None;
                if (!fit) canvas.Size = new Size(screen.Width * pct / 100, screen.Height * pct / 100);
            }
            canvas.Invalidate();
        }

        private void Draw(object sender, PaintEventArgs e) {
            lock (sync) {
                if (screen == null) return;
                int pct; bool fit = !int.TryParse(c.ScaleMode, out pct);
                scale = fit ? Math.Min((float)canvas.Width / screen.Width, (float)canvas.Height / screen.Height) : pct / 100f;
                offset = fit ? new Point((canvas.Width - (int)(screen.Width * scale)) / 2, (canvas.Height - (int)(screen.Height * scale)) / 2) : Point.Empty;
                e.Graphics.InterpolationMode = c.SmoothScaling ? InterpolationMode.HighQualityBilinear : InterpolationMode.NearestNeighbor;
                e.Graphics.DrawImage(screen, offset.X, offset.Y, screen.Width * scale, screen.Height * scale);
            }
        }

        private void Mouse(string a, MouseEventArgs e, int d) {
            string b = e.Button == MouseButtons.Right ? "right" : e.Button == MouseButtons.Middle ? "middle" : "left";
            session.Send(Bnp.M("t", "mouse", "a", a, "b", b, "x", (int)((e.X - offset.X) / scale), "y", (int)((e.Y - offset.Y) / scale), "d", d));
        }
        private void FlushMove() { var m = pendingMove; pendingMove = null; if (m != null) Mouse("move", m, 0); }

        private int Vk(Keys k) {
            if (c.KeyMap == "raw") return (int)k;
            if (k == Keys.LShiftKey || k == Keys.RShiftKey) return (int)Keys.ShiftKey;
            if (k == Keys.LControlKey || k == Keys.RControlKey) return (int)Keys.ControlKey;
            if (k == Keys.LMenu || k == Keys.RMenu) return (int)Keys.Menu;
            return k >= Keys.NumPad0 && k <= Keys.NumPad9 ? (int)(k - Keys.NumPad0 + Keys.D0) : (int)k;
        }

        private static Keys Hotkey(string text) {
            Keys k = Keys.None, v;
            foreach (var p in (text ?? "").Split('+')) {
                string s = p.Trim();
                if (s == "Ctrl") k |= Keys.Control; else if (s == "Alt") k |= Keys.Alt; else if (s == "Shift") k |= Keys.Shift;
                else if (Enum.TryParse(s.Length == 1 && char.IsDigit(s[0]) ? "D" + s : s, true, out v)) k |= v; else return Keys.None;
            }
            return k;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            var hk = new[] { c.HkFullscreen, c.HkScreenshot, c.HkRecord, c.HkFiles, c.HkLock, c.HkMonitor, c.HkClose };
            var acts = new[] { "全屏", "截图", "录屏", "文件", "锁定", "显示器", "断开" };
            for (int i = 0; i < hk.Length; i++) if (Hotkey(hk[i]) != Keys.None && Hotkey(hk[i]) == keyData) { Do(acts[i]); return true; }
            if (!control) return base.ProcessCmdKey(ref msg, keyData);
            int vk = Vk(keyData & Keys.KeyCode); keysDown.Add(vk);
            session.Send(Bnp.M("t", "key", "vk", vk, "down", true));
            return true;
        }

        private void Do(string act) {
            if (act == "全屏") {
                full = !full; FormBorderStyle = full ? FormBorderStyle.None : FormBorderStyle.Sizable;
                WindowState = full ? FormWindowState.Maximized : FormWindowState.Normal; bar.Visible = !(full && c.HideToolbarFullscreen); Fit();
            } else if (act == "截图") {
                lock (sync) {
                    if (screen == null) return;
                    string path = Path.Combine(NativeCfg.SaveDir, "shot-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png");
                    screen.Save(path, ImageFormat.Png); Info("截图已保存：" + path);
                }
            } else if (act == "录屏") { if (avi != null) StopRecord(); else session.Send(Bnp.M("t", "record")); }
            else if (act == "文件") new RemoteFileForm(session, peer).Show(this);
            else if (act == "锁定") session.Send(Bnp.M("t", "lock"));
            else if (act == "显示器") session.Send(Bnp.M("t", "monitor", "i", ++monitor));
            else if (act == "断开") Close();
        }

        private void StartRecord() {
            lock (sync) {
                if (screen == null || avi != null) return;
                string path = Path.Combine(NativeCfg.SaveDir, "record-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".avi");
                avi = new AviWriter(path, screen.Width, screen.Height, c.Fps); Info("正在录屏 → " + path);
            }
            recTimer.Interval = 1000 / Math.Max(1, c.Fps); recTimer.Start();
        }
        private void StopRecord() {
            recTimer.Stop();
            lock (sync) { if (avi == null) return; Info("录屏已保存（" + avi.Frames + " 帧）"); avi.Dispose(); avi = null; }
        }
    }
}
