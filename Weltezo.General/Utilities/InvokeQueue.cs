using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Weltezo.General.ExceptionHandling;

namespace Weltezo.General.Utilities
{
    /// <summary>
    /// Runs queued delegate calls one at a time, first in first out, on a worker thread of its
    /// own. The thread starts with Start or with the first call queued; Stop drops the calls not
    /// yet run, ends the thread after the running one, and makes later calls be ignored until the
    /// next Start. An exception thrown by a call is raised through UnhandledException.
    /// </summary>
    public class InvokeQueue : IDisposable
    {
        private class Call
        {
            public int? Key;
            public Delegate Method;
            public object[] Arguments;
        }

        private readonly List<Call> calls = new List<Call>();
        private Thread thread;
        private bool stopped;

        public event UnhandledExceptionEventHandler UnhandledException;

        public void Start()
        {
            lock (calls)
            {
                stopped = false;
                if (thread == null)
                {
                    thread = new Thread(Run) { IsBackground = true, Name = "InvokeQueue" };
                    thread.Start();
                }
            }
        }

        public void Stop()
        {
            lock (calls)
            {
                stopped = true;
                calls.Clear();
                Monitor.PulseAll(calls);
            }
        }

        public void Dispose()
        {
            Stop();
        }

        public void Invoke(Delegate method, params object[] arguments)
        {
            Enqueue(new Call { Method = method, Arguments = arguments });
        }

        /// <summary>
        /// Queues the call unless a call with the same key is still waiting, which it then
        /// replaces in its place in the queue.
        /// </summary>
        public void UniqueInvoke(int key, Delegate method)
        {
            Enqueue(new Call { Key = key, Method = method });
        }

        private void Enqueue(Call call)
        {
            lock (calls)
            {
                if (stopped)
                    return;

                int index = call.Key.HasValue ? calls.FindIndex(c => c.Key == call.Key) : -1;
                if (index >= 0)
                    calls[index] = call;
                else
                    calls.Add(call);

                if (thread == null)
                    Start();
                Monitor.Pulse(calls);
            }
        }

        private void Run()
        {
            while (true)
            {
                Call call;
                lock (calls)
                {
                    while (calls.Count == 0 && !stopped)
                        Monitor.Wait(calls);

                    if (stopped)
                    {
                        thread = null;
                        return;
                    }

                    call = calls[0];
                    calls.RemoveAt(0);
                }

                try
                {
                    call.Method.DynamicInvoke(call.Arguments);
                }
                catch (TargetInvocationException e)
                {
                    OnUnhandledException(e.InnerException);
                }
                catch (Exception e)
                {
                    OnUnhandledException(e);
                }
            }
        }

        private void OnUnhandledException(Exception exception)
        {
            var handler = UnhandledException;
            if (handler != null)
                handler(this, new UnhandledExceptionEventArgs(exception, false));
            else
                ExceptionManager.LogException(exception, System.Diagnostics.TraceEventType.Error);
        }
    }
}
