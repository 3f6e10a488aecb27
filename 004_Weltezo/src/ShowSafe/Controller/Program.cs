using System;
using System.Windows.Forms;

namespace Weltezo.ShowSafe.Controller
{
    /// <summary>
    /// Start of the ShowSafe front-panel controller: draws screen 113 until Ctrl+C (SIGINT) ends
    /// the message loop.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            ScreenManager screenManager = new ScreenManager();
            screenManager.Start();

            Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e)
            {
                e.Cancel = true;
                Application.Exit();
            };

            Application.Run();

            screenManager.Stop();
        }
    }
}
