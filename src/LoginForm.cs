using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Beetle.Native;

namespace Beetle {
    public class LoginForm : Form {
        public bool Success;
        private TextBox txtUser, txtPass;
        private Label lblMsg;

        public LoginForm() {
            Text = Cfg.ProductName + " · 官网账号"; ClientSize = new Size(360, 270); BackColor = Color.White;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
            var t = Theme.L("登录 / 注册官网账号", 13, Theme.Ink, true); t.Location = new Point(28, 18); Controls.Add(t);
            var ul = Theme.L("用户名", 9.5f, Theme.Ink2, false); ul.Location = new Point(28, 60); Controls.Add(ul);
            txtUser = Theme.Input(Cfg.Username, 300); txtUser.Location = new Point(28, 82); Controls.Add(txtUser);
            var pl = Theme.L("密码", 9.5f, Theme.Ink2, false); pl.Location = new Point(28, 116); Controls.Add(pl);
            txtPass = Theme.Input("", 300); txtPass.PasswordChar = '*'; txtPass.Location = new Point(28, 138); Controls.Add(txtPass);
            lblMsg = Theme.L("", 9, Theme.Warn, false); lblMsg.Location = new Point(28, 174); Controls.Add(lblMsg);
            var login = Theme.PrimaryBtn("登录", 144, 36); login.Location = new Point(28, 206); login.Click += (s, e) => Submit("login"); Controls.Add(login);
            var reg = Theme.GhostBtn("注册", 144, 36); reg.Location = new Point(184, 206); reg.Click += (s, e) => Submit("register"); Controls.Add(reg);
            AcceptButton = login;
        }

        private void Submit(string action) {
            string u = txtUser.Text.Trim(), p = txtPass.Text;
            if (u == "" || p == "") { lblMsg.Text = "请输入用户名和密码"; return; }
            lblMsg.Text = "正在连接官网 …"; lblMsg.Refresh();
            try {
                var r = Http.Json(Http.Post(Cfg.Api("auth.php?action=" + action), new Dictionary<string, string> { { "username", u }, { "password", p } }));
                if (!Bnp.B(r, "ok")) { lblMsg.Text = Bnp.S(r, "msg"); return; }
                Cfg.Token = Bnp.S(r, "token"); Cfg.Username = Bnp.S(r, "username"); Cfg.Save();
                Success = true; DialogResult = DialogResult.OK;
            } catch (Exception ex) { lblMsg.Text = "官网不可达：" + ex.Message; }
        }
    }
}
