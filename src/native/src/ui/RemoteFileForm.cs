using System.Windows.Forms;

namespace Beetle.Native {
    public class RemoteFileForm : Form {
        public RemoteFileForm(ControllerSession session, string peer) { }
    }
}
