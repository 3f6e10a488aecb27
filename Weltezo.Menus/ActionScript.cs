using System;
using System.Collections.Generic;

namespace Weltezo.Menus
{
    /// <summary>
    /// A named action a menu item can run: Callback takes no arguments.
    /// </summary>
    public class ActionScript
    {
        public string Id { get; set; }

        public Delegate Callback { get; set; }
    }

    /// <summary>
    /// The actions menu items run, by id. Registering an id again replaces its action.
    /// </summary>
    public class ActionScriptRegistry
    {
        private readonly Dictionary<string, ActionScript> actions = new Dictionary<string, ActionScript>();

        public void RegisterAction(ActionScript action)
        {
            actions[action.Id] = action;
        }

        public void RegisterAction(string id, Delegate callback)
        {
            RegisterAction(new ActionScript { Id = id, Callback = callback });
        }

        public void Run(string id)
        {
            actions[id].Callback.DynamicInvoke();
        }
    }
}
