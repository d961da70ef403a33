using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Beetle.Native {
    public class ScreenGrabber {
        private readonly int monitor;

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
