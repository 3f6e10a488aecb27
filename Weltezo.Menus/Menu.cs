using System.Collections.Generic;

namespace Weltezo.Menus
{
    /// <summary>
    /// One menu of a menu file: its name and its items in file order.
    /// </summary>
    public class Menu
    {
        private readonly string name;
        private readonly List<MenuItem> items = new List<MenuItem>();

        public Menu(string name)
        {
            this.name = name;
        }

        public string Name
        {
            get { return name; }
        }

        public List<MenuItem> Items
        {
            get { return items; }
        }
    }

    /// <summary>
    /// A menu entry: the text shown, the id of the action it runs and the name of the menu it
    /// opens. Either may be empty.
    /// </summary>
    public class MenuItem
    {
        private readonly MenuManager manager;
        private readonly string text;
        private readonly string actionId;
        private readonly string subMenu;

        public MenuItem(MenuManager manager, string text, string actionId, string subMenu)
        {
            this.manager = manager;
            this.text = text;
            this.actionId = actionId;
            this.subMenu = subMenu;
        }

        /// <summary>
        /// The action runs first, then the sub-menu opens.
        /// </summary>
        public void SelectItem()
        {
            if (actionId != string.Empty)
                manager.ActionScript.Run(actionId);

            if (subMenu != string.Empty)
                manager.OpenMenu(subMenu);
        }

        public override string ToString()
        {
            return text;
        }
    }
}
