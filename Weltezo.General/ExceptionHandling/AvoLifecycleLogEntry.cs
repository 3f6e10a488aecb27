using System;

namespace Weltezo.General.ExceptionHandling
{
    public enum ApplicationLifecycleEvents
    {
        Trace,
    }

    /// <summary>
    /// A step in the life of the application (start, stop), recorded like an exception.
    /// </summary>
    public class AvoLifecycleLogEntry : ApplicationException
    {
        public AvoLifecycleLogEntry(ApplicationLifecycleEvents lifecycleEvent, string message)
            : base(message)
        {
            LifecycleEvent = lifecycleEvent;
        }

        public ApplicationLifecycleEvents LifecycleEvent { get; private set; }

        public override string ToString()
        {
            return string.Format("{0}: {1}", LifecycleEvent, Message);
        }
    }
}
