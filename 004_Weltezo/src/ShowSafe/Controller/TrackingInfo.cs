/*
 * Holds one side's connection details and announces edits through InformationChanged, which the
 * refresh code in Diamond4Interface triggers by assigning properties one at a time.
 */
using System;

namespace Weltezo.ShowSafe.Controller
{
    public class TrackingInfo
    {
        private EventHandler information_changed;

        public event EventHandler InformationChanged
        {
            add
            {
                information_changed += value;
            }

            remove
            {
                information_changed -= value;

            }
        }

        /// <summary>
        /// Passes this object as sender so one handler can serve both the local and the remote
        /// instance.
        /// </summary>
        protected void OnInformationChanged()
        {
            if (information_changed != null)
            {
                information_changed(this, EventArgs.Empty);
            }
        }

        private string name;
        public string Name
        {
            get { return name; }
            set 
            { 
                // Fires on every assignment, even when the value is unchanged, so a single
                // registry refresh raises several events in a row.
                name = value;
                OnInformationChanged();
            }
        }

        private string ipAddress;
        public string IPAddress
        {
            get { return ipAddress; }
            set 
            { 
                ipAddress = value;
                OnInformationChanged();
            }
        }

        private string type;
        public string Type
        {
            get { return type; }
            set 
            { 
                type = value;
                OnInformationChanged();
            }
        }

        private bool active = false;
        public bool Active
        {
            get { return active; }
            set 
            { 
                active = value;
                OnInformationChanged();
            }
        }

        private bool slaveMode;
        /// <summary>
        /// Unlike the other properties, changing SlaveMode raises no event; listeners see the role
        /// through the Type string that is set alongside it.
        /// </summary>
        public bool SlaveMode
        {
            get { return slaveMode; }
            set { slaveMode = value; }
        }

    }
}
