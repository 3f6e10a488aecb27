/*
 * Model-2 server that keeps the base class's empty Start and blank version name.
 */
using Weltezo.AvoTalk;
using System.Xml.XPath;

namespace Weltezo.HippoPlugin
{
	class HippoServer2 : HippoServer
	{
		public HippoServer2(FIDo parent) : base(parent) { }
	}
}
