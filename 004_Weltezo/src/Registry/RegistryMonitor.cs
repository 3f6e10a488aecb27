using System;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Weltezo.Registry
{
    /// <summary>
    /// Watches one registry key and raises RegChanged, on its own background thread, when the
    /// key's values change. Mono keeps the registry in files and has no change notification, so
    /// the key is read every pollInterval milliseconds and compared with the last read; the key is
    /// closed after each read so Mono loads the values afresh.
    /// </summary>
    public class RegistryMonitor : IDisposable
    {
        private const int pollInterval = 250;

        private RegistryHive registryHive;
        private string registrySubName;
        private ManualResetEvent eventTerminate = new ManualResetEvent(false);

        public event EventHandler RegChanged;

        public RegistryMonitor(RegistryHive registryHive, string subKey)
        {
            this.registryHive = registryHive;
            this.registrySubName = subKey;
        }

        /// <summary>
        /// The values read here are the ones later reads compare against, so only changes made
        /// after Start raise RegChanged. A key that does not exist yet reads as having no values.
        /// </summary>
        public void Start()
        {
            string values = ReadValues();

            Thread thread = new Thread(delegate() { MonitorThread(values); });
            thread.IsBackground = true;
            thread.Name = "Weltezo.Registry.RegistryMonitor";
            thread.Start();
        }

        private void MonitorThread(string lastValues)
        {
            while (!eventTerminate.WaitOne(pollInterval))
            {
                string values = ReadValues();

                if (values != lastValues)
                {
                    lastValues = values;
                    OnRegChanged();
                }
            }
        }

        protected virtual void OnRegChanged()
        {
            EventHandler handler = RegChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// One line per value: name, kind and data (array items joined by commas).
        /// </summary>
        private string ReadValues()
        {
            StringBuilder values = new StringBuilder();

            using (RegistryKey hive = RegistryKey.OpenBaseKey(registryHive, RegistryView.Default))
            using (RegistryKey key = hive.OpenSubKey(registrySubName))
            {
                if (key != null)
                {
                    foreach (string name in key.GetValueNames())
                    {
                        object value = key.GetValue(name);

                        values.Append(name).Append('=').Append(key.GetValueKind(name)).Append(':');
                        if (value is Array)
                        {
                            foreach (object item in (Array)value)
                            {
                                values.Append(item).Append(',');
                            }
                        }
                        else
                        {
                            values.Append(value);
                        }
                        values.Append('\n');
                    }
                }
            }

            return values.ToString();
        }

        public void Dispose()
        {
            eventTerminate.Set();
        }
    }
}
