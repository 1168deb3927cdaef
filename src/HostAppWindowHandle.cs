/*
 * Wraps a raw window handle as an IWin32Window, so WinForms forms can take it as their owner.
 */
using System;
using System.Windows.Forms;

namespace Cysarel.OctaneRender.AutoCADPlugin
{
    public class HostAppWindowHandle : IWin32Window
    {
        private IntPtr m_Hwnd;

        public HostAppWindowHandle(IntPtr hwnd)
        {
            m_Hwnd = hwnd;
        }

        public IntPtr Handle
        {
            get { return m_Hwnd; }
        }
    }
}
