using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Forms;

namespace ZaltaTor.Helpers
{
    /// <summary>
    /// Enables Win32 dialogs to get a parent handle in a context of WPF application.
    /// </summary>
    public class WPFToWin32Interop : System.Windows.Forms.IWin32Window
    {
        private IntPtr m_HWND;

        /// <summary>
        /// Initializes a new instance of the <see cref="WPFToWin32Interop"/> class.
        /// </summary>
        public WPFToWin32Interop(Window p_Window)
        {
            // The handle is read only once, here. It is zero if the window has no source yet, so
            // construct this after the window is shown.
            m_HWND = new WindowInteropHelper(p_Window).Handle;
        }

        #region Implementation of IWin32Window
        /// <summary>
        /// Gets the handle to the window represented by the implementer.
        /// </summary>
        /// <returns>
        /// A handle to the window represented by the implementer.
        /// </returns>
        public IntPtr Handle => m_HWND;
        #endregion
    }
}
