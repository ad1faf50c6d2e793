/*
 * Lets mouse input pass through the progress window to whatever lies beneath it. A hook added once
 * the native handle exists answers every non-client hit test with HTTRANSPARENT, so the window
 * cannot be clicked or dragged.
 */
#pragma warning disable CA1416
using System;
using System.Windows;
using System.Windows.Interop;

namespace RvtSheetsToDWG
{
    public partial class ProgressWindow
    {
        private const int HTTRANSPARENT = -1;
        private const int WM_NCHITTEST = 0x0084;

        public ProgressWindow()
        {
            InitializeComponent();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            //Turn off draggable, turn off click
            var hwnd = new WindowInteropHelper(this).Handle;
            var hwndSource = HwndSource.FromHwnd(hwnd);
            hwndSource?.AddHook(WndProc);
        }
        //Turn off draggable, turn off click
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_NCHITTEST)
            {
                // Marking the message as handled stops WPF's own processing of it; every other
                // message returns zero unhandled and takes the normal path.
                handled = true;
                return new IntPtr(HTTRANSPARENT);
            }
            else
                return IntPtr.Zero;
        }
    }
}
