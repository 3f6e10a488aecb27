/*
 * The static constructor calls ResourceLoader.Initialize. Calling the empty, non-inlined Touch
 * method forces that constructor to run first.
 */
using System.Runtime.CompilerServices;
using EmbeddedResources;

namespace Bootstrap
{
	internal class StartupHook
	{
		private static bool touched;

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void Touch()
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		static StartupHook()
		{
			ResourceLoader.Initialize();
		}
	}
}
