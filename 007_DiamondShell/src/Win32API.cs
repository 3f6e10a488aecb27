using System;
using System.Runtime.InteropServices;

namespace DiamondShell
{
    static class Win32API
    {
        // Makes hWndNewParent the parent window of hWndChild (user32; Windows only)
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);
    }
}
