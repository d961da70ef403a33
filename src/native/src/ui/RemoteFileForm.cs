using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Beetle.Native {
    public class RemoteFileForm : Form {
        private readonly ControllerSession session;
        private readonly ListView list;
        private readonly TextBox txtPath;
        private readonly Label lblStatus;
        private string path = "";
        private FileStream download;

        public RemoteFileForm(ControllerSession session, string peer) {
            this.session = session;
            Text = Cfg.ProductName + " · 文件管理 · " + peer; Size = new Size(720, 520); BackColor = Theme.Bg;
            var top = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Theme.Bg };
            int x = 8;
            foreach (var a in new[] { "上级", "刷新", "下载", "上传" }) {
                var b = Theme.GhostBtn(a, 64, 30); b.Location = new Point(x, 7); string act = a; b.Click += (s, e) => Do(act); top.Controls.Add(b); x += 70;
            }
            txtPath = Theme.Input("/", 400); txtPath.ReadOnly = true; txtPath.Location = new Point(x + 6, 11); top.Controls.Add(txtPath);
            list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, Font = Theme.F(9.5f) };
            list.Columns.Add("名称", 360); list.Columns.Add("大小", 120); list.Columns.Add("修改时间", 180);
            list.DoubleClick += (s, e) => { var it = Selected(); if (it != null && (bool)it.Tag) Go(Join(path, it.Text)); };
            lblStatus = Theme.L("  正在读取 …", 9, Theme.Ink2, false); lblStatus.AutoSize = false; lblStatus.Dock = DockStyle.Bottom; lblStatus.Height = 24;
            Controls.Add(list); Controls.Add(top); Controls.Add(lblStatus);
            session.OnMessage += OnMessage;
            FormClosed += (s, e) => { session.OnMessage -= OnMessage; if (download != null) download.Dispose(); if (!(Owner is RemoteViewerForm)) session.Dispose(); };
            Load += (s, e) => Go("");
        }

        private static string Join(string a, string b) { return a == "" ? b : a + "/" + b; }
        private ListViewItem Selected() { return list.SelectedItems.Count > 0 ? list.SelectedItems[0] : null; }
        private void UI(Action a) { try { if (!IsDisposed) BeginInvoke(a); } catch { } }
        private void Status(string text) { UI(() => lblStatus.Text = "  " + text); }
        private void Go(string p) { session.Send(Bnp.M("t", "fs.list", "path", p)); Status("正在读取 /" + p + " …"); }

        private void Do(string act) {
            var it = Selected();
            if (act == "上级") Go(path.Contains("/") ? path.Substring(0, path.LastIndexOf('/')) : "");
            else if (act == "刷新") Go(path);
            else if (act == "下载" && it != null && !(bool)it.Tag) {
                using (var d = new SaveFileDialog { FileName = it.Text }) if (d.ShowDialog(this) == DialogResult.OK) Download(Join(path, it.Text), d.FileName);
            } else if (act == "上传") {
                using (var d = new OpenFileDialog()) if (d.ShowDialog(this) == DialogResult.OK) Upload(d.FileName);
            }
        }

        private void Download(string remote, string local) {
            if (download != null) return;
            download = File.Create(local);
            session.Send(Bnp.M("t", "fs.get", "path", remote)); Status("正在下载 " + remote + " …");
        }

        private void Upload(string local) {
            string remote = Join(path, Path.GetFileName(local));
            new Thread(() => { try {
                using (var f = File.OpenRead(local)) {
                    long off = 0, len = f.Length; var buf = new byte[65536];
                    do {
                        int n = f.Read(buf, 0, buf.Length); var chunk = new byte[n]; Buffer.BlockCopy(buf, 0, chunk, 0, n);
                        session.Send(Bnp.M("t", "fs.put", "path", remote, "off", off, "last", off + n >= len), chunk); off += n;
                        Status("正在上传 " + remote + "  " + off / 1024 + " / " + len / 1024 + " KB");
                    } while (off < len);
                }
            } catch (Exception ex) { Status("上传失败：" + ex.Message); } }) { IsBackground = true }.Start();
        }

        private void OnMessage(Dictionary<string, object> h, byte[] body) {
            string t = Bnp.S(h, "t");
            if (t == "fs.list") UI(() => {
                path = Bnp.S(h, "path"); txtPath.Text = "/" + path; list.Items.Clear();
                foreach (var i in ((object[])h["items"]).Cast<Dictionary<string, object>>().OrderBy(i => !Bnp.B(i, "dir")).ThenBy(i => Bnp.S(i, "name"))) {
                    bool dir = Bnp.B(i, "dir");
                    list.Items.Add(new ListViewItem(new[] { Bnp.S(i, "name"), dir ? "<文件夹>" : Bnp.S(i, "size"), Bnp.S(i, "mtime") }) { Tag = dir });
                }
                lblStatus.Text = "  /" + path + " · " + list.Items.Count + " 项";
            });
            else if (t == "fs.data" && download != null) {
                download.Position = Convert.ToInt64(h["off"]); download.Write(body, 0, body.Length);
                Status("正在下载 " + Bnp.S(h, "path") + "  " + download.Length / 1024 + " KB");
                if (Bnp.B(h, "last")) { Status("下载完成：" + download.Name + "（" + download.Length + " 字节）"); download.Dispose(); download = null; }
            } else if (t == "result" && Bnp.S(h, "what").StartsWith("fs.")) {
                string msg = Bnp.S(h, "msg");
                if (Bnp.B(h, "ok")) { Status(msg); Go(path); return; }
                if (download != null && Bnp.S(h, "what") == "fs.get") { download.Dispose(); download = null; }
                UI(() => { lblStatus.Text = "  " + msg; MessageBox.Show(this, msg, Text); });
            } else if (t == "close") UI(() => Close());
        }
    }
}
