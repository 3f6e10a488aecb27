/*
 * Turns metadata tokens into runtime type and field handles, using the handle of this assembly's
 * first module. The static constructor calls ResourceLoader.Initialize first and then stores that
 * module handle, so the handle is set before either lookup method runs.
 */
using System;
using System.Runtime.CompilerServices;
using EmbeddedResources;

namespace MetadataTokens
{
	internal class TokenResolver
	{
		internal static ModuleHandle moduleHandle;

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static RuntimeTypeHandle GetTypeHandle(int token)
		{
			return TokenResolver.moduleHandle.GetRuntimeTypeHandleFromMetadataToken(token);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static RuntimeFieldHandle GetFieldHandle(int token)
		{
			return TokenResolver.moduleHandle.GetRuntimeFieldHandleFromMetadataToken(token);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		static TokenResolver()
		{
			ResourceLoader.Initialize();
			moduleHandle = typeof(TokenResolver).Assembly.GetModules()[0].ModuleHandle;
		}
	}
}
