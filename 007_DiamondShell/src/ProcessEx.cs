/*
 * Starts a process and, on a thread-pool thread, waits for its main window to get a title
 * beginning "Avo" or "Diamond", then makes that window a child of a given host window.
 * StartAsChild stores the host handle before queuing GrabChild, which reads it.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
namespace DiamondShell
{
    public class ProcessEx : Process
    { 
        IntPtr _parentWindowHandle = IntPtr.Zero;
        public bool StartAsChild(IntPtr parentWindowHandle)
        {
            if (Start())
            {
                _parentWindowHandle = parentWindowHandle;
                // Blocks the caller for five seconds after a successful start, before polling
                // begins.
                Thread.Sleep(5000);
                ThreadPool.QueueUserWorkItem(GrabChild);
            }
            else
            {
                return false;
            }
            return true;
        }
        //Note: IF the title of the Diamond window is NOT RIGHT we're in trouble...
        public void GrabChild(object AsyncState)
        {
            try
            {
                // This counts loop passes, not milliseconds: each pass sleeps 100 ms or 1000 ms.
                int timeout = 12000;
                while (timeout-- > 0 && !HasExited)
                {
                    if (MainWindowHandle != IntPtr.Zero)
                    {
                        string title = MainWindowTitle;
                        if (title.StartsWith("Avo") || title.StartsWith("Diamond"))
                        {
                            break;
                        }
                        else
                        {
                            Thread.Sleep(1000);
                        }
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }
                    // Refresh clears cached process data so the window handle and title are read
                    // again.
                    Refresh();
                }
                // A match found on the last pass leaves timeout at 0, so that window is not
                // reparented.
                if (!HasExited && timeout > 0)
                {
                    Win32API.SetParent(MainWindowHandle, _parentWindowHandle);
                }
            }
            catch
            {
                MessageBox.Show("The Diamond 4 software has closed unexpectedly. Press the restart software button to start the Diamond 4");
            }
        }
    }
}
