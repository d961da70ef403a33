using System;
using System.Windows.Forms;
using Beetle.Native;

namespace Beetle {
    public static class Program {
        public static bool StartMinimized { get { return NativeCfg.Current.StartMinimized; } }

        [STAThread]
        private static void Main() {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
