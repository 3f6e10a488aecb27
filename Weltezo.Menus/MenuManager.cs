using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Weltezo.Menus
{
    /// <summary>
    /// Holds the menus read from a folder of menu files and the one shown now. Selecting an item
    /// runs the action registered under its id and opens its sub-menu.
    /// </summary>
    public class MenuManager
    {
        private readonly Dictionary<string, Menu> menus = new Dictionary<string, Menu>();
        private readonly ActionScriptRegistry actionScript = new ActionScriptRegistry();
        private Menu currentMenu;

        public event EventHandler MenuChanged;
        public event EventHandler FinishedLoading;

        public ActionScriptRegistry ActionScript
        {
            get { return actionScript; }
        }

        public Menu CurrentMenu
        {
            get { return currentMenu; }
        }

        /// <summary>
        /// Reads every *.xml file of the folder in name order. The first menu read becomes the
        /// current menu.
        /// </summary>
        public void LoadMenuFolder(DirectoryInfo folder)
        {
            FileInfo[] files = folder.GetFiles("*.xml");
            Array.Sort(files, (a, b) => string.CompareOrdinal(a.Name, b.Name));

            Menu first = null;
            foreach (FileInfo file in files)
            {
                XmlDocument document = new XmlDocument();
                document.Load(file.FullName);

                foreach (XmlElement menuElement in document.SelectNodes("/menus/menu"))
                {
                    Menu menu = new Menu(menuElement.GetAttribute("name"));
                    foreach (XmlElement itemElement in menuElement.SelectNodes("item"))
                    {
                        menu.Items.Add(new MenuItem(this, itemElement.GetAttribute("text"),
                            itemElement.GetAttribute("action"), itemElement.GetAttribute("menu")));
                    }
                    menus[menu.Name] = menu;

                    if (first == null)
                        first = menu;
                }
            }

            currentMenu = first;

            if (FinishedLoading != null)
                FinishedLoading(this, EventArgs.Empty);
        }

        internal void OpenMenu(string name)
        {
            currentMenu = menus[name];

            if (MenuChanged != null)
                MenuChanged(this, EventArgs.Empty);
        }
    }
}
