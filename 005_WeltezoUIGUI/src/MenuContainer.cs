/*
 * Holds one menu's name, caption, description and list of FunctionTemplate entries as plain
 * settable properties with no checks on any value.
 */
using System.Collections.Generic;

namespace Weltezo.UI.GUI
{
    /// <summary>
    /// A command menu of the application menu and the functions it holds.
    /// </summary>
    public class MenuContainer
    {
        private string name;
        private string caption;
        private string description;
        private List<FunctionTemplate> menus;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        public string Caption
        {
            get { return caption; }
            set { caption = value; }
        }
        public string Description
        {
            get { return description; }
            set { description = value; }
        }
        public List<FunctionTemplate> Menus
        {
            get { return menus; }
            set { menus = value; }
        }

        /// <summary>
        /// Menus starts as an empty list, so callers can add entries without a null check. The
        /// setter can still replace that list, including with null.
        /// </summary>
        public MenuContainer()
        {
            menus = new List<FunctionTemplate>();
        }
    }
}
