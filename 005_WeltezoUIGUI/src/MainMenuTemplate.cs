/*
 * Builds a fixed sample menu model of ten command menus, each holding five functions that all
 * point at CommandLibrary.Test. It also starts an empty list of main-menu groups for callers to
 * fill through MainMenus.
 */
using System.Collections.Generic;

namespace Weltezo.UI.GUI
{
    public class MainMenuTemplate
    {
        private List<MenuContainer>                             commandMenuList;
        private List<List<MenuContainer>>                       mainMenus;

        public List<MenuContainer> CommandMenuList
        {
            get { return commandMenuList; }
            set { commandMenuList = value; }
        }
        public List<List<MenuContainer>> MainMenus
        {
            get { return mainMenus; }
            set { mainMenus = value; }
        }

        public MainMenuTemplate()
        {
            commandMenuList = new List<MenuContainer>();

            // Names use the zero-based index, but captions and descriptions use the index plus
            // one, so the container for i = 3 is named menu3 and captioned command menu __4.
            for (int i = 0; i < 10; i++)
            {
                MenuContainer              menuContainer = new MenuContainer();
                menuContainer.Name = "menu" + i;
                menuContainer.Caption = "command menu __" + (i + 1);
                menuContainer.Description = "describes function of menu for menu " + (i + 1);

                for (int j = 0; j < 5; j++)
                {
                    FunctionTemplate        function = new FunctionTemplate();
                    // Every generated function gets the same command reference, so the fifty
                    // entries differ only in their texts.
                    function.CommandReference = CommandLibrary.Test;
                    function.FunctionCaption = "command __ function -- " + (j + 1);
                    function.FunctionName = "subCommand" + j;
                    function.FunctionDescription = "describes teh function for sub menu ____ " + (j + 1);
                    menuContainer.Menus.Add(function);
                }
                commandMenuList.Add(menuContainer);
            }

            mainMenus = new List<List<MenuContainer>>();
        }
    }
}
