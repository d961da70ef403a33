using System.Windows.Forms;

namespace Beetle {
    public class LoginForm : Form {
        public bool Success;
    }
}
