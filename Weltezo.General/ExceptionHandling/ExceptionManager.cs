using System;
using System.Diagnostics;

namespace Weltezo.General.ExceptionHandling
{
    /// <summary>
    /// Records exceptions and log entries on System.Diagnostics.Trace, one line each, with the
    /// event type as the category. Where the lines go is set by the trace listeners of the
    /// program's configuration.
    /// </summary>
    public class ExceptionManager
    {
        private static readonly ExceptionManager manager = new ExceptionManager();

        public static ExceptionManager Manager
        {
            get { return manager; }
        }

        /// <summary>
        /// Exceptions no handler catches are recorded as critical before the program ends.
        /// </summary>
        public static void Initialise()
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
                LogException(e.ExceptionObject as Exception, TraceEventType.Critical);
        }

        public static void LogException(Exception exception, TraceEventType eventType)
        {
            Manager.RecordException(exception, eventType);
        }

        public void RecordException(Exception exception, TraceEventType eventType = TraceEventType.Information)
        {
            Trace.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}", DateTime.Now, exception), eventType.ToString());
        }
    }
}
