using System;
using System.Collections.Generic;

namespace Weltezo.Branolia.UsbExpert
{
    /// <summary>
    /// The key texts opened by each owner: a panel type (keys of its key presses) or an object
    /// that opens its own key.
    /// </summary>
    public static class AcwSigning
    {
        private static readonly Dictionary<object, string> keys = new Dictionary<object, string>();

        public static void OpenKey(object owner, string keyText)
        {
            lock (keys)
            {
                keys[owner] = keyText;
            }
        }

        internal static string KeyFor(Type type)
        {
            lock (keys)
            {
                string key;
                return keys.TryGetValue(type, out key) ? key : null;
            }
        }
    }
}
