using System;
using System.Windows.Forms;

namespace EmberSetup
{
    internal static class FolderPicker
    {
        public static string Pick(IntPtr owner, string title, string start)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = title, SelectedPath = start })
            {
                // The WPF window's handle is wrapped so the dialog is modal to it.
                NativeWindow window = new NativeWindow();
                window.AssignHandle(owner);
                try { return dialog.ShowDialog(window) == DialogResult.OK ? dialog.SelectedPath : null; }
                finally { window.ReleaseHandle(); }
            }
        }
    }
}
