using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Beetle.Native {
    public class ScreenGrabber {
        private readonly int monitor;
        private byte[] prev;
        private int prevW, prevH, frames;

        public ScreenGrabber(int monitor = -1) { this.monitor = monitor; }

        public static List<Screen> Displays() { return Screen.AllScreens.ToList(); }

        public Rectangle Bounds() {
            var all = Displays();
            if (monitor >= 0 && monitor < all.Count) return all[monitor].Bounds;
            return all.Select(s => s.Bounds).Aggregate(Rectangle.Union);
        }

        public Bitmap Grab(bool cursor) {
            var b = Bounds(); var bmp = new Bitmap(b.Width, b.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp)) {
                g.CopyFromScreen(b.Location, Point.Empty, b.Size);
                if (cursor) {
                    var p = Cursor.Position; p.Offset(-b.X, -b.Y);
                    var arrow = new[] { p, new Point(p.X, p.Y + 16), new Point(p.X + 4, p.Y + 12), new Point(p.X + 11, p.Y + 11) };
                    g.FillPolygon(Brushes.White, arrow); g.DrawPolygon(Pens.Black, arrow);
                }
            }
            return bmp;
        }

        public byte[] Snapshot(int quality) { using (var bmp = Grab(false)) return Jpeg(bmp, quality); }

        public Dictionary<string, object> Encode(Bitmap bmp, int quality, int tile, int keyframe, MemoryStream body) {
            int w = bmp.Width, h = bmp.Height; var cur = new byte[w * h * 4];
            var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < h; y++) Marshal.Copy(data.Scan0 + y * data.Stride, cur, y * w * 4, w * 4);
            bmp.UnlockBits(data);
            bool key = frames++ % Math.Max(1, keyframe) == 0 || prev == null || prevW != w || prevH != h;
            var tiles = new List<object>();
            for (int ty = 0; ty < h; ty += tile)
                for (int tx = 0; tx < w; tx += tile) {
                    var r = new Rectangle(tx, ty, Math.Min(tile, w - tx), Math.Min(tile, h - ty));
                    if (!key && Same(cur, r, w)) continue;
                    using (var part = bmp.Clone(r, PixelFormat.Format24bppRgb)) { var j = Jpeg(part, quality); body.Write(j, 0, j.Length); tiles.Add(new[] { r.X, r.Y, r.Width, r.Height, j.Length }); }
                }
            prev = cur; prevW = w; prevH = h;
            return Bnp.M("t", "frame", "w", w, "h", h, "key", key, "tiles", tiles);
        }

        private bool Same(byte[] cur, Rectangle r, int w) {
            for (int y = r.Y; y < r.Bottom; y++) {
                int o = (y * w + r.X) * 4;
                for (int i = 0; i < r.Width * 4; i += 4) if (BitConverter.ToInt32(cur, o + i) != BitConverter.ToInt32(prev, o + i)) return false;
            }
            return true;
        }

        public static byte[] Jpeg(Image img, int quality) {
            var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using (var ms = new MemoryStream())
            using (var ps = new EncoderParameters(1)) {
                ps.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
                img.Save(ms, codec, ps);
                return ms.ToArray();
            }
        }
    }
}
