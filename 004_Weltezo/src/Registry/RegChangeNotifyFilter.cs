/*
 * Combinable bit flags naming kinds of registry change: key, attribute, value and security.
 */
using System;
using Microsoft.Win32;
using System.Security.Permissions;

namespace Weltezo.Registry
{
  [Flags]
  public enum RegChangeNotifyFilter
  {
    Key = 1,
    Attribute = 2,
    Value = 4,
    Security = 8,
  }
}
