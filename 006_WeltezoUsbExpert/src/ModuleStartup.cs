/*
 * The static constructor calls ResourceLoader.Initialize before the type is first used.
 */
using System.Runtime.CompilerServices;
using EmbeddedResources;

internal class ModuleStartup
{
	[MethodImpl(MethodImplOptions.NoInlining)]
	static ModuleStartup()
	{
		ResourceLoader.Initialize();
	}
}
