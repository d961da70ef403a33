using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Beetle.Native;
using Xunit;

namespace Beetle.Tests {
    public class SessionTests {
        private static List<Dictionary<string, object>> Results(ControllerSession cs) {
            var r = new List<Dictionary<string, object>>(); cs.OnMessage += (h, b) => { if (Bnp.S(h, "t") == "result") lock (r) r.Add(h); }; return r;
        }

        [Fact]
        public void ViewerReceivesAKeyframeOfTheHostScreen() {
            using (var srv = new Server("hank")) {
                srv.StartHost(); var cs = H.Session("view"); Dictionary<string, object> first = null;
                cs.OnMessage += (h, body) => { if (first == null && Bnp.S(h, "t") == "frame") first = h; };
                var v = new RemoteViewerForm(cs, Cfg.DeviceId, false); v.Show();
                Assert.True(H.Pump(() => H.Get<Bitmap>(v, "screen") != null && first != null));
                var b = new ScreenGrabber().Bounds(); var tiles = ((object[])first["tiles"]).Cast<object[]>();
                Assert.True(Bnp.B(first, "key")); Assert.Equal(b.Size, H.Get<Bitmap>(v, "screen").Size);
                Assert.Equal(b.Width * b.Height, tiles.Sum(t => (int)t[2] * (int)t[3])); v.Close();
            }
        }

        [Fact]
        public void MouseMovesThePointerOnlyInControlMode() {
            using (var srv = new Server("ivan")) {
                srv.StartHost();
                var view = H.Session("view"); view.Send(Bnp.M("t", "mouse", "a", "move", "x", 300, "y", 300)); Thread.Sleep(500);
                Assert.NotEqual(new Point(300, 300), Cursor.Position);
                var ctl = H.Session("control"); ctl.Send(Bnp.M("t", "mouse", "a", "move", "x", 123, "y", 45));
                Assert.True(H.Pump(() => Cursor.Position == new Point(123, 45), 3000));
            }
        }

        [Fact]
        public void EncoderSendsChangedTilesAndAllOnKeyframes() {
            var g = new ScreenGrabber(); var bmp = new Bitmap(256, 128);
            System.Func<int> tiles = () => ((List<object>)g.Encode(bmp, 50, 64, 3, new MemoryStream())["tiles"]).Count;
            Assert.Equal(8, tiles()); Assert.Equal(0, tiles());
            bmp.SetPixel(70, 10, Color.Red); Assert.Equal(1, tiles());
            Assert.Equal(8, tiles());
        }

        [Fact]
        public void RecordingWritesAReadableMjpegAvi() {
            using (var srv = new Server("jack")) {
                srv.StartHost(); var v = new RemoteViewerForm(H.Session("control"), Cfg.DeviceId, true); v.Show();
                H.Pump(() => H.Get<Bitmap>(v, "screen") != null); H.Click(v, "录屏");
                Assert.True(H.Pump(() => H.Get<AviWriter>(v, "avi") != null && H.Get<AviWriter>(v, "avi").Frames >= 5));
                lock (H.Get<object>(v, "sync")) { H.Call(v, "OnMessage", Bnp.M("t", "frame", "w", 320, "h", 200, "tiles", new object[0]), new byte[0]); H.Call(H.Get<System.Windows.Forms.Timer>(v, "recTimer"), "OnTick", System.EventArgs.Empty); }
                H.Click(v, "录屏"); v.Close();
                var a = File.ReadAllBytes(Directory.GetFiles(NativeCfg.SaveDir, "record-*.avi").Single());
                int frames = System.BitConverter.ToInt32(a, 48), idx = a.Length - 8 - 16 * frames;
                Assert.Equal(a.Length - 8, System.BitConverter.ToInt32(a, 4)); Assert.True(frames >= 5);
                Assert.Equal("idx1", System.Text.Encoding.ASCII.GetString(a, idx, 4)); Assert.Equal(16 * frames, System.BitConverter.ToInt32(a, idx + 4));
                int last = idx + 8 + 16 * (frames - 1);
                using (var img = Image.FromStream(new MemoryStream(a, 228 + System.BitConverter.ToInt32(a, last + 8), System.BitConverter.ToInt32(a, last + 12))))
                    Assert.Equal(new Size(System.BitConverter.ToInt32(a, 64), System.BitConverter.ToInt32(a, 68)), img.Size);
            }
        }

        [Fact]
        public void HostRefusesLockRecordAndClipboardWhenOff() {
            using (var srv = new Server("kate")) {
                var c = NativeCfg.Current; c.AllowLock = c.AllowRecord = c.AllowClipboard = false; srv.StartHost();
                var cs = H.Session("control"); var r = Results(cs);
                foreach (var t in new[] { "lock", "record", "clip" }) cs.Send(Bnp.M("t", t, "text", "x"));
                Assert.True(H.Pump(() => r.Count == 3)); Assert.All(r, h => Assert.False(Bnp.B(h, "ok")));
            }
        }

        [Fact]
        public void HotkeyRunsItsActionAndIsNotSent() {
            using (var srv = new Server("lena")) {
                srv.StartHost(); var v = new RemoteViewerForm(H.Session("control"), Cfg.DeviceId, true); v.Show();
                H.Pump(() => H.Get<Bitmap>(v, "screen") != null); var keys = H.Get<HashSet<int>>(v, "keysDown");
                H.Call(v, "ProcessCmdKey", new Message(), Keys.Control | Keys.Alt | Keys.S);
                Assert.Single(Directory.GetFiles(NativeCfg.SaveDir, "shot-*.png")); Assert.Empty(keys);
                H.Call(v, "ProcessCmdKey", new Message(), Keys.A); Assert.Contains(65, keys); v.Close();
            }
        }

        [Fact]
        public void FilesListDownloadAndUploadInChunks() {
            using (var srv = new Server("mike")) {
                string root = NativeCfg.Current.FileRoot = Path.Combine(NativeCfg.SaveDir, "root"), local = Path.Combine(NativeCfg.SaveDir, "up.bin");
                Directory.CreateDirectory(Path.Combine(root, "sub")); var data = new byte[300000]; new System.Random(1).NextBytes(data);
                File.WriteAllBytes(Path.Combine(root, "big.bin"), data); File.WriteAllBytes(local, data.Reverse().ToArray());
                srv.StartHost(); var f = new RemoteFileForm(H.Session("control"), Cfg.DeviceId); Thread.Sleep(500); f.Show();
                Assert.True(H.Pump(() => H.Get<ListView>(f, "list").Items.Count == 2));
                H.Call(f, "Download", "big.bin", local + ".dl"); H.Call(f, "Upload", local);
                Assert.True(H.Pump(() => H.Get<FileStream>(f, "download") == null && File.Exists(Path.Combine(root, "up.bin")) && new FileInfo(Path.Combine(root, "up.bin")).Length == data.Length));
                Assert.Equal(data, File.ReadAllBytes(local + ".dl")); Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(Path.Combine(root, "up.bin")));
                using (new FileStream(local, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { H.Call(f, "Upload", local); Assert.True(H.Pump(() => H.Get<Label>(f, "lblStatus").Text.Contains("上传失败"))); }
                f.Close();
            }
        }

        [Fact]
        public void SandboxRefusesEscapesAbsolutePathsViewModeAndAllowFileOff() {
            using (var srv = new Server("nina")) {
                NativeCfg.Current.FileRoot = NativeCfg.SaveDir; srv.StartHost();
                var cs = H.Session("control"); var r = Results(cs);
                cs.Send(Bnp.M("t", "fs.list", "path", "..")); cs.Send(Bnp.M("t", "fs.get", "path", "a/../../x")); cs.Send(Bnp.M("t", "fs.list", "path", "/etc"));
                Assert.True(H.Pump(() => r.Count == 3)); Assert.All(r, h => Assert.Equal("路径越界，已拒绝", Bnp.S(h, "msg")));
                var view = H.Session("view"); var rv = Results(view); view.Send(Bnp.M("t", "fs.list", "path", ""));
                Assert.True(H.Pump(() => rv.Count == 1)); Assert.Equal("仅查看模式不能管理文件", Bnp.S(rv[0], "msg"));
                NativeCfg.Current.AllowFile = false; cs.Send(Bnp.M("t", "fs.list", "path", ""));
                Assert.True(H.Pump(() => r.Count == 4)); Assert.Equal("对方未允许文件管理", Bnp.S(r[3], "msg"));
            }
        }
    }
}
