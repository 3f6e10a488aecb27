using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace Weltezo.Tests.Common
{
    /// <summary>
    /// The one WinForms thread of the test process, with a message loop, started when the test
    /// assembly loads: Mono's WindowsFormsSynchronizationContext sends every posted update of the
    /// process to the thread that first used it, so that must be a thread that always pumps, and
    /// every window of the tests lives on it. An exception thrown in a posted update fails the
    /// test that runs.
    /// </summary>
    internal static class Ui
    {
        private static readonly ManualResetEventSlim ready = new ManualResetEventSlim();
        private static Control marshal;
        private static Exception posted;

        [ModuleInitializer]
        internal static void Start()
        {
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                Application.ThreadException += (s, e) => posted = posted ?? e.Exception;
                marshal = new Control();
                marshal.CreateControl();
                ready.Set();
                Application.Run();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(Action body)
        {
            ready.Wait();
            Exception error = null;
            marshal.Invoke(new Action(() =>
            {
                posted = null;
                try { body(); }
                catch (Exception e) { error = e; }
                error = error ?? posted;
            }));
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static T Run<T>(Func<T> body)
        {
            T result = default(T);
            Run(() => { result = body(); });
            return result;
        }

        public static void PumpUntil(Func<bool> done, int seconds = 5)
        {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static Bitmap Render(Control control)
        {
            var image = new Bitmap(control.Width, control.Height);
            control.DrawToBitmap(image, new Rectangle(0, 0, control.Width, control.Height));
            return image;
        }

        public static bool Dark(Color c)
        {
            return c.A > 0 && c.GetBrightness() < 0.5f;
        }

        /// <summary>How many pixels of an area of the image are dark (<see cref="Dark(Color)"/>).</summary>
        public static int Dark(Bitmap image, Rectangle area)
        {
            int count = 0;
            for (int x = area.Left; x < area.Right; x++)
                for (int y = area.Top; y < area.Bottom; y++)
                    if (Dark(image.GetPixel(x, y)))
                        count++;
            return count;
        }
    }
}
