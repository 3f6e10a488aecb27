using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Weltezo.Tests.Common
{
    /// <summary>
    /// Collects values that arrive on other threads (e.g. a service client's events) and lets a
    /// test wait for one that matches: <c>hub.OnPanelConnected += connected.Add;</c> then
    /// <c>connected.WaitFor(p => p.PanelId == 0xA5)</c>.
    /// </summary>
    public class Received<T>
    {
        private readonly List<T> items = new List<T>();

        public void Add(T item)
        {
            lock (items)
            {
                items.Add(item);
                Monitor.PulseAll(items);
            }
        }

        public void AddRange(IEnumerable<T> range)
        {
            foreach (T item in range)
                Add(item);
        }

        public List<T> Items
        {
            get { lock (items) return items.ToList(); }
        }

        /// <summary>The first value (from index <paramref name="from"/> on) that matches; fails the test when none comes in time.</summary>
        public T WaitFor(Func<T, bool> match, int seconds = 20, int from = 0)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            lock (items)
            {
                while (true)
                {
                    foreach (T item in items.Skip(from))
                        if (match(item))
                            return item;
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        throw new TimeoutException("No matching " + typeof(T).Name + " arrived; got " + items.Count);
                    Monitor.Wait(items, left);
                }
            }
        }
    }
}
