// STAND-IN for the console shell program, which runs the console's applications and publishes
// the "AcwShell" remoting service (Weltezo.Branolia.ConsoleShell) on the IPC port "AcwShell".
// It publishes that service and reports each RestartApplications call on its output; it restarts
// nothing. Runs until Ctrl+C or until it is killed.
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using Weltezo.Branolia;

namespace Weltezo.Stubs.AcwShell
{
    public class ShellService : ConsoleShell
    {
        private int restarts;

        public override void RestartApplications()
        {
            int count = Interlocked.Increment(ref restarts);
            Console.WriteLine("{0:HH:mm:ss.fff} AcwShell: RestartApplications requested ({1})", DateTime.Now, count);
        }

        // The service lives as long as the shell.
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    public static class Program
    {
        public static void Main()
        {
            ChannelServices.RegisterChannel(new IpcServerChannel("AcwShell"), false);
            RemotingServices.Marshal(new ShellService(), "AcwShell");
            Console.WriteLine("AcwShell: listening on ipc://AcwShell/AcwShell");

            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e)
            {
                e.Cancel = true;
                stop.Set();
            };
            stop.WaitOne();
        }
    }
}
