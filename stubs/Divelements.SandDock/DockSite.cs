// Stand-in for the DockSite of the Divelements SandDock docking library, which cannot be had here.
// It holds only what 005 uses: it docks DockableWindows to its four sides, each in a frame with its
// title, a collapse button, a close button and a menu to move it to another side (each obeying the
// window's settings), remembers the last active window, and writes/reads the arrangement as text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Divelements.SandDock
{
    public class DockSite : DockPanel
    {
        private static readonly Dock[] sides = { Dock.Left, Dock.Right, Dock.Top, Dock.Bottom };

        /// <summary>
        /// The open windows in docking order, which is also the order of their frames in Children.
        /// </summary>
        private readonly List<DockableWindow> windows = new List<DockableWindow>();
        private readonly Dictionary<DockableWindow, Border> frames = new Dictionary<DockableWindow, Border>();
        private DockableWindow lastActiveWindow;

        public DockSite()
        {
            LastChildFill = false;
        }

        /// <summary>
        /// The window last opened, clicked or focused; null when none is open.
        /// </summary>
        public DockableWindow LastActiveWindow
        {
            get { return lastActiveWindow; }
        }

        public DockableWindow[] GetAllWindows()
        {
            return windows.ToArray();
        }

        /// <summary>
        /// One line per open window in docking order: side, collapsed and title, separated by tabs.
        /// Its only caller asks for no sizes, so none are written.
        /// </summary>
        public string GetLayout(bool includeSizes)
        {
            StringBuilder layout = new StringBuilder();
            foreach (DockableWindow window in windows)
            {
                layout.Append(DockPanel.GetDock(frames[window])).Append('\t')
                      .Append(window.Visibility != Visibility.Visible).Append('\t')
                      .Append(window.Title).Append('\n');
            }
            return layout.ToString();
        }

        /// <summary>
        /// Arranges the open windows as a GetLayout text says, matching them by title in the order
        /// written. Open windows the layout does not name are closed; named windows that are not
        /// open are skipped, since the site cannot create them.
        /// </summary>
        public void SetLayout(string layout)
        {
            List<DockableWindow> unplaced = new List<DockableWindow>(windows);
            StringReader reader = new StringReader(layout);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string[] fields = line.Split(new char[] { '\t' }, 3);
                if (fields.Length < 3)
                    continue;
                DockableWindow window = unplaced.Find(w => (w.Title ?? "") == fields[2]);
                if (window == null)
                    continue;
                unplaced.Remove(window);
                Open(window, (Dock)Enum.Parse(typeof(Dock), fields[0]));
                window.Visibility = bool.Parse(fields[1]) ? Visibility.Collapsed : Visibility.Visible;
            }
            foreach (DockableWindow window in unplaced)
                Close(window);
        }

        /// <summary>
        /// Docks the window to the side, after every window already docked, and makes it active.
        /// </summary>
        internal void Open(DockableWindow window, Dock side)
        {
            Border frame;
            if (frames.TryGetValue(window, out frame))
            {
                Children.Remove(frame);
                windows.Remove(window);
            }
            else
            {
                frame = CreateFrame(window);
                frames.Add(window, frame);
            }
            DockPanel.SetDock(frame, side);
            Children.Add(frame);
            windows.Add(window);
            lastActiveWindow = window;
        }

        internal void Close(DockableWindow window)
        {
            Border frame;
            if (frames.TryGetValue(window, out frame))
            {
                Children.Remove(frame);
                frames.Remove(window);
                windows.Remove(window);
                if (lastActiveWindow == window)
                    lastActiveWindow = null;
                window.RaiseClosed();
            }
        }

        private Border CreateFrame(DockableWindow window)
        {
            TextBlock title = new TextBlock();
            title.Text = window.Title;

            Button collapse = new Button();
            collapse.Content = "_";
            collapse.Click += delegate
            {
                if (window.AllowCollapse)
                    window.Visibility = window.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            };
            Button close = new Button();
            close.Content = "x";
            close.Click += delegate
            {
                if (window.AllowClose)
                    Close(window);
            };

            ContextMenu moveMenu = new ContextMenu();
            foreach (Dock side in sides)
            {
                Dock target = side;
                MenuItem item = new MenuItem();
                item.Header = "dock " + target.ToString().ToLowerInvariant();
                item.Click += delegate
                {
                    if (window.DockingRules.AllowsDock(target))
                        Open(window, target);
                };
                moveMenu.Items.Add(item);
            }

            DockPanel header = new DockPanel();
            header.ContextMenu = moveMenu;
            DockPanel.SetDock(close, Dock.Right);
            DockPanel.SetDock(collapse, Dock.Right);
            header.Children.Add(close);
            header.Children.Add(collapse);
            header.Children.Add(title);

            DockPanel content = new DockPanel();
            DockPanel.SetDock(header, Dock.Top);
            content.Children.Add(header);
            content.Children.Add(window);

            Border frame = new Border();
            frame.BorderBrush = Brushes.Gray;
            frame.BorderThickness = new Thickness(1);
            frame.Child = content;
            frame.PreviewMouseDown += delegate { lastActiveWindow = window; };
            frame.PreviewGotKeyboardFocus += delegate { lastActiveWindow = window; };
            return frame;
        }
    }
}
