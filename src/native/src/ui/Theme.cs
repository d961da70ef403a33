using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Beetle.Native {
    public static class Theme {
        public static readonly Color Bg = C(244, 247, 252), Primary = C(38, 98, 224), PrimaryDark = C(24, 72, 180),
            Side = C(22, 34, 64), SideHover = C(36, 52, 92), Card = Color.White, Line = C(222, 229, 240),
            Ink = C(28, 36, 52), Ink2 = C(66, 78, 100), Muted = C(128, 138, 156), Ok = C(34, 160, 90), Warn = C(226, 108, 44);

        private static Color C(int r, int g, int b) { return Color.FromArgb(r, g, b); }
        public static Font F(float size) { return new Font("Microsoft YaHei UI", size); }
        public static Font FB(float size) { return new Font("Microsoft YaHei UI", size, FontStyle.Bold); }

        public static Label L(string text, float size, Color color, bool bold) { return new Label { Text = text, Font = bold ? FB(size) : F(size), ForeColor = color, AutoSize = true, BackColor = Color.Transparent }; }
        public static TextBox Input(string text, int width) { return new TextBox { Text = text ?? "", Width = width, Font = F(10), ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle }; }
        public static CheckBox Check(string text, bool check) { return new CheckBox { Text = text, Checked = check, AutoSize = true, Font = F(9.5f), ForeColor = Ink2 }; }

        public static ComboBox Combo(string[] items, int index, int width) {
            var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = width, Font = F(10), ForeColor = Ink };
            c.Items.AddRange(items); if (index >= 0 && index < items.Length) c.SelectedIndex = index;
            return c;
        }

        public static Button PrimaryBtn(string text, int w, int h) { return Btn(text, w, h, Primary, Color.White, 0); }
        public static Button GhostBtn(string text, int w, int h) { return Btn(text, w, h, Color.White, Primary, 1); }

        private static Button Btn(string text, int w, int h, Color back, Color fore, int border) {
            var b = new Button { Text = text, Size = new Size(w, h), FlatStyle = FlatStyle.Flat, BackColor = back, ForeColor = fore, Font = F(9.5f), Cursor = Cursors.Hand };
            b.FlatAppearance.BorderSize = border; b.FlatAppearance.BorderColor = Line; return b;
        }
    }

    public static class Motion {
        private static readonly Dictionary<object, Timer> live = new Dictionary<object, Timer>();

        private static void Run(object key, int ms, Action<double> step) {
            Timer old; if (live.TryGetValue(key, out old)) { old.Stop(); old.Dispose(); }
            var t = new Timer { Interval = 15 }; var start = DateTime.Now; live[key] = t;
            t.Tick += (s, e) => {
                double k = Math.Min(1, (DateTime.Now - start).TotalMilliseconds / Math.Max(1, ms));
                bool end = k >= 1;
                try { step(1 - Math.Pow(1 - k, 3)); } catch { end = true; }
                if (!end) return;
                t.Stop(); t.Dispose(); if (live.TryGetValue(key, out old) && old == t) live.Remove(key);
            };
            t.Start();
        }

        private static int Mix(int a, int b, double k) { return (int)Math.Round(a + (b - a) * k); }

        public static void FadeIn(Form f) { try { f.Opacity = 0; Run(f, 260, k => f.Opacity = k); } catch { } }

        public static void AttachHover(Control c, Color normal, Color hover, Color pressed) { AttachHover(c, () => normal, () => hover, () => pressed); }

        public static void AttachHover(Control c, Func<Color> normal, Func<Color> hover, Func<Color> pressed) {
            c.MouseEnter += (s, e) => Tint(c, hover(), 140);
            c.MouseLeave += (s, e) => Tint(c, normal(), 200);
            c.MouseDown += (s, e) => Tint(c, pressed(), 60);
            c.MouseUp += (s, e) => Tint(c, hover(), 100);
        }

        public static void Tint(Control c, Color to, int ms) {
            Color f = c.BackColor;
            Run(c, ms, k => c.BackColor = Color.FromArgb(Mix(f.A, to.A, k), Mix(f.R, to.R, k), Mix(f.G, to.G, k), Mix(f.B, to.B, k)));
        }

        public static void SlideTo(Control c, Point to, int ms) {
            Point f = c.Location;
            Run(Tuple.Create(c), ms, k => c.Location = new Point(Mix(f.X, to.X, k), Mix(f.Y, to.Y, k)));
        }

        public static void EnterPage(Control p) {
            if (p.Dock != DockStyle.None) { p.Invalidate(); return; }
            Point to = p.Location; p.Top += 12; SlideTo(p, to, 220);
        }

        public static void Toast(Control host, string text, bool ok) {
            if (host == null) return;
            var l = Theme.L(text, 9.5f, Color.White, false); l.Location = new Point(18, 9);
            var p = new SmoothPanel { Radius = 10, FillColor = ok ? Theme.Ok : Theme.Warn, Size = l.PreferredSize + new Size(36, 18) };
            p.Location = new Point((host.ClientSize.Width - p.Width) / 2, host.ClientSize.Height - p.Height - 28);
            p.Controls.Add(l); host.Controls.Add(p); p.BringToFront();
            var t = new Timer { Interval = 2200 }; t.Start();
            t.Tick += (s, e) => { t.Stop(); t.Dispose(); try { host.Controls.Remove(p); p.Dispose(); } catch { } };
        }
    }

    public class SmoothPanel : Panel {
        private Color fill = Color.White;
        public int Radius { get; set; }
        public bool Shadow { get; set; }
        public Color BorderColor { get; set; }
        public Color FillColor { get { return fill; } set { fill = value; BackColor = value; Invalidate(); } }

        public SmoothPanel() { DoubleBuffered = true; ResizeRedraw = true; }

        private static GraphicsPath Round(Rectangle r, int rad) {
            var g = new GraphicsPath(); int d = Math.Min(rad * 2, Math.Min(r.Width, r.Height));
            if (d <= 0) { g.AddRectangle(r); return g; }
            g.AddArc(r.X, r.Y, d, d, 180, 90); g.AddArc(r.Right - d, r.Y, d, d, 270, 90);
            g.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90); g.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
            g.CloseFigure(); return g;
        }

        protected override void OnPaintBackground(PaintEventArgs e) {
            var g = e.Graphics; int s = Shadow ? 3 : 0;
            using (var b = new SolidBrush(Parent != null ? Parent.BackColor : fill)) g.FillRectangle(b, ClientRectangle);
            var r = new Rectangle(0, 0, Width - 1 - s, Height - 1 - s);
            if (r.Width <= 0 || r.Height <= 0) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            for (int i = s; i > 0; i--)
                using (var p = Round(new Rectangle(i, i, r.Width, r.Height), Radius))
                using (var b = new SolidBrush(Color.FromArgb(10 + 6 * (s - i), 30, 50, 90))) g.FillPath(b, p);
            using (var p = Round(r, Radius)) {
                using (var b = new SolidBrush(fill)) g.FillPath(b, p);
                if (!BorderColor.IsEmpty) using (var pen = new Pen(BorderColor)) g.DrawPath(pen, p);
            }
        }
    }
}
