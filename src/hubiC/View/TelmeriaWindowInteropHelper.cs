/*
 * Wraps a WPF window's handle so it satisfies both the WinForms and the WPF IWin32Window
 * interfaces.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace Telmeria.Hubic.Sync.WPF.View
{
    internal class TelmeriaWindowInteropHelper : System.Windows.Forms.IWin32Window, System.Windows.Interop.IWin32Window
    {
        WindowInteropHelper _actual;

        public TelmeriaWindowInteropHelper(Window w)
        {
            _actual = new WindowInteropHelper(w);
        }

        public IntPtr Handle
        {
            // Read on each access. It is zero until the window's handle exists.
            get { return _actual.Handle; }
        }
    }
}
