using System.Windows.Forms;

namespace Beetle.Native {
    public class RemoteViewerForm : Form {
        public RemoteViewerForm(ControllerSession session, string peer, bool control) { }
    }
}
