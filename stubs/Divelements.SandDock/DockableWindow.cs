// Stand-in for the DockableWindow of the Divelements SandDock docking library, which cannot be had here.
// It holds only what 005 uses: a window with a title that is docked to a side of a DockSite, its
// close/collapse settings and docking rules, which the DockSite's frame around it obeys.
using System;
using System.Windows.Controls;

namespace Divelements.SandDock
{
    /// <summary>
    /// How Dock shows a window; the window is always put on screen and made the active one.
    /// </summary>
    public enum WindowOpenMethod
    {
        OnScreenActivate
    }

    /// <summary>
    /// To which sides the user may move a window with the menu of its frame. Floating, merging and
    /// tabbing are kept as settings only: this stand-in has no floating or tabbed windows.
    /// </summary>
    public class DockingRules
    {
        private bool allowDockBottom = true;
        private bool allowDockLeft = true;
        private bool allowDockRight = true;
        private bool allowDockTop = true;
        private bool allowFloat = true;
        private bool allowMerge = true;
        private bool allowTab = true;

        public bool AllowDockBottom { get { return allowDockBottom; } set { allowDockBottom = value; } }
        public bool AllowDockLeft { get { return allowDockLeft; } set { allowDockLeft = value; } }
        public bool AllowDockRight { get { return allowDockRight; } set { allowDockRight = value; } }
        public bool AllowDockTop { get { return allowDockTop; } set { allowDockTop = value; } }
        public bool AllowFloat { get { return allowFloat; } set { allowFloat = value; } }
        public bool AllowMerge { get { return allowMerge; } set { allowMerge = value; } }
        public bool AllowTab { get { return allowTab; } set { allowTab = value; } }

        internal bool AllowsDock(Dock side)
        {
            switch (side)
            {
                case Dock.Left: return allowDockLeft;
                case Dock.Right: return allowDockRight;
                case Dock.Top: return allowDockTop;
                default: return allowDockBottom;
            }
        }
    }

    public class DockableWindow : ContentControl
    {
        private string title;
        private bool allowClose = true;
        private bool allowCollapse = true;
        private DockingRules dockingRules = new DockingRules();
        private DockSite dockSite;

        public string Title
        {
            get { return title; }
            set { title = value; }
        }

        public bool AllowClose
        {
            get { return allowClose; }
            set { allowClose = value; }
        }

        public bool AllowCollapse
        {
            get { return allowCollapse; }
            set { allowCollapse = value; }
        }

        public DockingRules DockingRules
        {
            get { return dockingRules; }
        }

        /// <summary>
        /// The site Dock puts the window into.
        /// </summary>
        public DockSite DockSite
        {
            get { return dockSite; }
            set { dockSite = value; }
        }

        /// <summary>
        /// Raised when the window leaves its site (closed by the user or dropped by SetLayout).
        /// </summary>
        public event EventHandler Closed;

        /// <summary>
        /// Docks the window to the given side of DockSite (again, if it is there already) and makes it
        /// the site's active window.
        /// </summary>
        public void Dock(WindowOpenMethod openMethod, System.Windows.Controls.Dock dock)
        {
            if (dockSite == null)
                throw new InvalidOperationException("DockSite must be set before the window is docked.");
            dockSite.Open(this, dock);
        }

        internal void RaiseClosed()
        {
            if (Closed != null)
                Closed(this, EventArgs.Empty);
        }
    }
}
